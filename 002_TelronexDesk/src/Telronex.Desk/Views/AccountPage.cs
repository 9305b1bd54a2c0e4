/*
 * Builds the account page as one scrolling column: profile header, verification, team and
 * notification sections, then a two-column grid of billing, devices, computer, MCP tools, TVs and
 * formats beside security, a developer link and account deletion. Open reads an optional "#key"
 * anchor, starts LoadAsync, which fetches the profile and rebuilds every section, and arms a
 * one-minute refresh of devices and TVs. Each builder returns its widget at once and starts an
 * async loader that fills it later; most server failures go to stderr and leave the section as it
 * was. Fields hold the widgets and state that builders, loaders and handlers share.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Account;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Pango;
using static Telronex.Core.Account.AccountService;

namespace Telronex.Desk.Views;

/// <summary>Conta: perfil, equipe, mensagens, faturamento, dispositivos e, por fim, excluir a
/// conta.</summary>
internal sealed class AccountPage : IPanelPage, ISectionedPage
{
    private readonly Action<string, string> _openPage;
    /// <summary>
    /// Section key taken from the text after "#" in Open. ScrollToAnchor reads it at the end of a
    /// rebuild and then sets it back to null, so a later reload or refresh does not jump to the
    /// same section again.
    /// </summary>
    private string? _anchor;
    /// <summary>
    /// True only while LoadAsync runs, from its first line to its finally block. Open checks it so
    /// that a second Open during a slow profile fetch does not start a parallel rebuild. The anchor
    /// stored by that second Open is still honoured, because the running load reads _anchor only
    /// when it finishes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set the first time Open runs so the one-minute device and TV timer is armed once. The timer
    /// callback returns true, so the timer keeps firing and is never armed a second time.
    /// </summary>
    private bool _ticking;
    /// <summary>
    /// Profile, e-mail and plan from MeAsync. It is only assigned on success, so a failed reload
    /// keeps the profile from the previous load, and on the very first load it stays null and Hero
    /// and Billing fall back to empty values.
    /// </summary>
    private AccountMe? _me;
    /// <summary>
    /// Set by EmailBox to put the e-mail form back to its first step: code hidden, password shown,
    /// button relabelled and message cleared. Hero's toggle calls it when the form is closed, and
    /// EmailBox calls it after a successful change.
    /// </summary>
    private Action? _resetEmail;

    /// <summary>
    /// Account API client. The session token goes in as a delegate over Services.Session.Token
    /// rather than as a copied string, so a token replaced later by Services.Session.SignIn (see
    /// DevAllAsync) is what the delegate returns from then on.
    /// </summary>
    private readonly AccountService _svc = new(Services.Api, () => Services.Session.Token, null);
    /// <summary>
    /// Root of this page, returned by Widget. The toast overlay wraps the scrolled window, so the
    /// toasts from Toast float over the content wherever it is scrolled.
    /// </summary>
    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    private readonly ScrolledWindow _scroll = ScrolledWindow.New();
    /// <summary>
    /// Vertical column with 18 px spacing that LoadAsync empties and refills on every load. The
    /// scrolled window and clamp around it are built once in the constructor, so a reload keeps the
    /// same scrolled window and its adjustment.
    /// </summary>
    private readonly Box _page = Box.New(Orientation.Vertical, 18);

    /// <summary>Âncoras das seções de conta: chave -> seção da página rolável, para rolar até
    /// ela ao abrir a página com "#chave".</summary>
    private readonly Dictionary<string, Widget> _anchors = new();

    /// <summary>
    /// _av is a stack that shows either the initial letter, under the name "ini", or a loaded
    /// picture, under the name "img". Hero replaces both widgets on each rebuild, and SaveName
    /// rewrites the letter in _avIni after a name change.
    /// </summary>
    private Gtk.Stack _av = Gtk.Stack.New();
    private Gtk.Label _avIni = Gtk.Label.New("");
    // Login e segurança
    private Box _signin = AccountGtk.VBox(0);
    private Label _signinMsg = AccountGtk.Msg();
    private Label _pwTitle = Ui.Label("", "ory-acct-subtitle");
    private Label _pwHint = AccountGtk.Sub("");
    /// <summary>
    /// These three stay null until Security builds the password form, which is why DrawSignin and
    /// the create-password chip reach them through the null-conditional operator.
    /// </summary>
    private Box? _pwCurField;
    private PasswordEntry? _pwNew;
    private Button? _pwBtn;
    private Label _twoFaState = Label.New("");
    private Label _twoFaIcon = Ui.Fa("\uF3ED", 12, false);
    private Box _twoFaBox = AccountGtk.VBox(10);
    // MCPs conectados a esta conta.
    private Box _mcp = AccountGtk.VBox(8);

    // Alexa: vincular a Alexa a esta conta.
    private Label _alexaState = Label.New("");
    /// <summary>
    /// Labels and visibility of both Alexa buttons are set by AlexaAsync from the number of links.
    /// The "off" button is shown only while at least one link exists.
    /// </summary>
    private Button _alexaGo = AccountGtk.Primary("", false);
    private Button _alexaOff = AccountGtk.Ghost("");
    // Computador: estado dele e as tarefas que ele executou.
    private readonly ComputerService _comp = new(Services.Api);
    /// <summary>
    /// _compCard stays hidden until ComputerAsync gets a status that reports an available computer.
    /// The other three boxes are cleared and refilled on each status read.
    /// </summary>
    private Box _compCard = AccountGtk.VBox(0);
    private Box _compState = AccountGtk.HBox(10);
    private Box _compTasks = AccountGtk.VBox(0);
    private Box _compActs = AccountGtk.HBox(8);
    private Box _mcpList = AccountGtk.VBox(0);
    // Notificações: um cartão por canal na grade; o rodapé da seção traz os avisos.
    private FlowBox _ntGrid = AccountGtk.Grid(3, 14);
    /// <summary>
    /// _ntFoot and _ntSub are readonly and reused on every build instead of being recreated, so
    /// Notifications first detaches them from the box of the previous build.
    /// </summary>
    private readonly Box _ntFoot = AccountGtk.VBox(6);
    private readonly Label _ntSub = AccountGtk.Sub("");
    /// <summary>
    /// Last notification preferences returned by the server. DrawNotif draws only from this value,
    /// and the SMS phone timer compares the typed number with it to skip saving an unchanged
    /// number.
    /// </summary>
    private NotifPrefs? _nt;
    /// <summary>
    /// GLib source id of the pending SMS-number save, or 0 when none is pending. Each keystroke
    /// removes the previous source before adding a new one.
    /// </summary>
    private uint _phoneTimer;
    // Formatos regionais (data, temperatura, unidades).
    private Formats? _formats;
    private Box _fm = AccountGtk.VBox(12);
    private Label _fmSaved = AccountGtk.Msg();
    // Equipe
    private Box? _teamCard;
    /// <summary>
    /// Team state as last returned by the server. Every team action replaces it with the reply and
    /// DrawTeam redraws from it.
    /// </summary>
    private TeamState? _team;
    /// <summary>
    /// Set by DrawTeam to show an invite link in the invite row of the current drawing. It is
    /// reassigned on each redraw so it always targets the row that is on screen.
    /// </summary>
    private Action<string>? _inviteLink;
    private Box _teamBox = AccountGtk.VBox(10);
    /// <summary>
    /// A single message label reused across redraws. DrawTeam detaches it from the old box and
    /// appends it as the last child of the new one.
    /// </summary>
    private Label _teamMsg = AccountGtk.Msg();

    /// <summary>
    /// One entry per notification channel, in the order the cards appear in the grid. Glyph and
    /// Regular are handed to the icon call for the card header, and Ch is both the key in the
    /// server's channel dictionaries and the suffix of the "nt." text keys.
    /// </summary>
    private static readonly (string Ch, string Glyph, bool Regular)[] NotifChannels =
    {
        ("email", "\uF0E0", true),
        ("push", "\uF0F3", true),
        ("sms", "\uF7CD", false),
    };

    /// <summary>
    /// Builds the fixed frame once: margins around the column, a clamp limiting its width to 1150
    /// px, a scrolled window that never scrolls horizontally and grows vertically, and the toast
    /// overlay on top. The content itself is only built by LoadAsync, which Open starts.
    /// </summary>
    public AccountPage(Action<string, string> openPage)
    {
        _openPage = openPage;
        Ui.Margins(_page, 26, 26, 60, 34);
        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(1150);
        clamp.SetChild(_page);
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scroll.SetVexpand(true);
        _scroll.SetChild(clamp);
        _toasts.SetChild(_scroll);
    }

    /// <summary>
    /// Current interface language, read from TelronexApp at each use, so a language change is
    /// reflected on the next call without passing it around.
    /// </summary>
    private static Lang L => TelronexApp.Lang;

    public Widget Widget => _toasts;

    /// <summary>
    /// Raised only after an account deletion succeeds, to let the host sign the user out.
    /// </summary>
    public event Action? SignOutRequested;

    /// <summary>Abre a página; o que vem depois de "#" é a seção para onde rolar.</summary>
    public void Open(string path)
    {
        // Finds the "#". With a null path the null-conditional gives a null int?, and "is >= 0" is
        // false, so no anchor is set; a path without "#" gives -1 and the same result. For
        // "account#team" the index is 7 and the slice from 8 gives "team".
        var hash = path?.IndexOf('#');
        _anchor = hash is >= 0 ? path![(hash.Value + 1)..] : null;
        // LoadAsync is started without awaiting it, so Open returns at once and the sections
        // appear when the profile call finishes.
        if (!_loading) LoadAsync();
        if (!_ticking)
        {
            _ticking = true;
            // Dispositivos e TVs se atualizam a cada minuto enquanto a página está visível.
            GLib.Functions.TimeoutAddSeconds(0, 60, () =>
            {
                // GetMapped is false while the page is not on screen, which skips the two network
                // calls but keeps the timer alive.
                if (_page.GetMapped())
                {
                    DevicesAsync();
                    TvsAsync();
                }
                // Returning true keeps the GLib timeout source, so the refresh repeats every
                // minute.
                return true;
            });
        }
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            try
            {
                // The profile is fetched before anything is cleared, so on a slow network the old
                // page stays visible until the new data arrives.
                _me = await _svc.MeAsync(default);
            }
            catch (ApiException ex)
            {
                // A failed profile call is only logged. The page is still rebuilt, with the
                // previous _me, or with null on the first load, in which case Hero shows "U" and
                // "-".
                Console.Error.WriteLine("account: " + ex.Message);
            }
            // Removes every section of the previous build. The anchor map is cleared in step
            // because its values would otherwise point at detached widgets.
            AccountGtk.Clear(_page);
            _anchors.Clear();
            _page.Append(Hero());
            // Each assignment expression returns the widget it stored, so one line both registers
            // the anchor and appends the section. The keys here are the values accepted after "#",
            // with "notif" as an alias handled in ScrollToAnchor.
            _page.Append(_anchors["verification"] = Verification());
            _page.Append(_anchors["team"] = TeamSection());
            _page.Append(_anchors["sec-notif"] = Notifications());

            var left = AccountGtk.VBox(18);
            left.Append(_anchors["sec-billing"] = Billing());
            left.Append(_anchors["sec-devices"] = DevicesSection());
            left.Append(_anchors["sec-computer"] = ComputerSection());
            left.Append(_anchors["sec-mcp-tools"] = McpToolsSection());
            left.Append(_anchors["sec-tvs"] = TvsSection());
            left.Append(_anchors["sec-formats"] = FormatsSection());

            var right = AccountGtk.VBox(18);
            right.Append(_anchors["sec-security"] = Security());
            // The developer card gets no anchor key, so it cannot be a scroll target.
            right.Append(DeveloperCard());
            right.Append(_anchors["ep-del-sec"] = DeleteSection());

            // The two column boxes are the only children of a two-column grid from
            // AccountGtk.Grid, so the left and right stacks sit side by side.
            var grid = AccountGtk.Grid(2, 18);
            grid.Append(left);
            grid.Append(right);
            _page.Append(grid);
            // Runs after every section is appended, since the lookup needs the newly filled anchor
            // map.
            ScrollToAnchor();
        }
        finally
        {
            _loading = false;
        }
    }

    private void ScrollToAnchor()
    {
        // Maps the stored anchor to a key: "notif" becomes "sec-notif", an empty text or null
        // means no scroll, and anything else is used as given. "#sec-tvs" gives "sec-tvs"; a key
        // that was never registered, such as "#foo", fails the TryGetValue below and nothing
        // scrolls.
        var key = _anchor switch
        {
            "notif" => "sec-notif",
            "" or null => null,
            var a => a,
        };
        // Cleared before the lookup, so the anchor is used once even when the key is unknown.
        _anchor = null;
        if (key == null || !_anchors.TryGetValue(key, out var target)) return;
        // One-shot 600 ms timeout: the callback returns false. Bounds of newly appended widgets
        // are only available after GTK has allocated them, so measuring at once would give no
        // rectangle.
        GLib.Functions.TimeoutAdd(0, 600, () =>
        {
            // Sections that are still hidden, such as the computer or team cards, are skipped. The
            // scroll stops 10 px above the section's top and is clamped at 0: a section at y = 4
            // scrolls to 0, one at y = 900 to 890.
            if (target.GetVisible() && target.ComputeBounds(_page, out Graphene.Rect r))
                _scroll.GetVadjustment().SetValue(Math.Max(0f, r.GetY() - 10f));
            return false;
        });
    }

    private void Toast(string text)
    {
        var toast = Adw.Toast.New(text);
        // Each toast disappears after two seconds.
        toast.SetTimeout(2);
        _toasts.AddToast(toast);
    }

    /// <summary>Cabeçalho: avatar, nome, e-mail (com troca), plano e o @ do dono.</summary>
    private Widget Hero()
    {
        var profile = _me?.Profile;
        // Display name for the avatar letter: real name, then AI name, then the part of the e-mail
        // before "@". "user@host" gives "user"; with no e-mail the split of an empty string gives
        // "", and the letter falls back to "U".
        var shown = !string.IsNullOrWhiteSpace(profile?.RealName) ? profile!.RealName
            : !string.IsNullOrWhiteSpace(profile?.AiName) ? profile!.AiName
            : (_me?.Email ?? "").Split('@')[0];
        _av = Gtk.Stack.New();
        // First character of the display name in upper case, or "U" when the name is empty.
        _avIni = Gtk.Label.New((shown.Length > 0 ? shown[..1] : "U").ToUpperInvariant());
        _avIni.AddCssClass("ory-acct-av");
        _avIni.SetSizeRequest(92, 92);
        _av.AddNamed(_avIni, "ini");
        // The letter stays in the stack under "ini", so it is what shows when the picture fails to
        // load or the URL cannot be resolved.
        if (!string.IsNullOrEmpty(profile?.AvatarUrl)) ShowAvatar(profile.AvatarUrl);

        var row = AccountGtk.HBox(26);
        var avatar = Overlay.New();
        avatar.SetChild(_av);
        var pen = Button.New();
        pen.SetChild(Ui.Fa("\uF304", 11, false));
        pen.AddCssClass("ory-acct-pen");
        pen.SetHalign(Align.End);
        pen.SetValign(Align.End);
        pen.SetTooltipText(AccountGtk.A("av.change"));
        // The pen button is passed as the anchor for the size and failure alerts raised by
        // PickAvatarAsync.
        pen.OnClicked += (_, _) => PickAvatarAsync(pen);
        avatar.AddOverlay(pen);
        avatar.SetValign(Align.Center);
        row.Append(avatar);

        var col = AccountGtk.VBox(6);
        col.SetHexpand(true);
        var nameSaved = AccountGtk.Msg();
        var name = Entry.New();
        name.SetText(profile?.RealName ?? "");
        name.SetMaxLength(80);
        name.SetPlaceholderText("-");
        name.AddCssClass("ory-acct-name");
        name.SetTooltipText(AccountGtk.A("m.account"));
        // Baseline for SaveName: the name as loaded, trimmed. It is captured by the local function
        // and updated only after a successful save, so leaving the field without a change sends
        // nothing.
        var saved = name.GetText().Trim();
        AccountGtk.OnLeave(name, () => SaveName());
        col.Append(name);

        var mail = AccountGtk.HBox(6);
        var email = Ui.Label(_me?.Email ?? "-", "ory-acct-email");
        mail.Append(email);
        var toggle = Button.New();
        var toggleBox = AccountGtk.HBox(5);
        var toggleIcon = Ui.Fa("\uF304", 10, false);
        var toggleText = Gtk.Label.New(AccountGtk.A("m.change"));
        toggleBox.Append(toggleIcon);
        toggleBox.Append(toggleText);
        toggle.SetChild(toggleBox);
        toggle.AddCssClass("ory-acct-link");
        mail.Append(toggle);
        mail.Append(Ui.Label("·", "ory-acct-small"));
        mail.Append(Ui.Label(AccountService.PlanLabel(_me?.Plan), "ory-acct-plan"));
        col.Append(mail);

        var emailBox = EmailBox(email);
        emailBox.SetVisible(false);
        // The form's visibility is the toggle's state. Opening shows the form and changes text and
        // icon to "close"; closing hides it and resets it to the first step through _resetEmail,
        // so a half-finished change starts over.
        toggle.OnClicked += (_, _) =>
        {
            var open = !emailBox.GetVisible();
            emailBox.SetVisible(open);
            toggleText.SetText(AccountGtk.A(open ? "m.close" : "m.change"));
            toggleIcon.SetMarkup(Ui.FaMarkup(open ? "\uF00D" : "\uF304", 10, false));
            if (!open) _resetEmail?.Invoke();
        };
        col.Append(emailBox);
        col.Append(nameSaved);
        col.Append(OwnerHandle());
        row.Append(col);

        var card = AccountGtk.VBox(0);
        card.AddCssClass("ory-dash-card");
        card.AddCssClass("ory-card-pad-lg");
        card.Append(row);
        return card;

        async Task SaveName()
        {
            // Trims before comparing, so "  name " and "name" count as the same value. An empty
            // name is sent too, and the avatar letter then becomes "U".
            var v = name.GetText().Trim();
            if (v == saved) return;
            try
            {
                await _svc.SaveNameAsync(v, default);
                saved = v;
                // The avatar letter follows the saved name right away, without waiting for a
                // reload.
                _avIni.SetText((v.Length > 0 ? v[..1] : "U").ToUpperInvariant());
                AccountGtk.Flash(nameSaved, AccountGtk.A("m.saved"), true, 2200);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("account name: " + ex.Message);
                // On failure the baseline is not updated, so leaving the field again retries the
                // same value.
                AccountGtk.Say(nameSaved, "✗", false);
            }
        }
    }

    private void ShowAvatar(string url)
    {
        // The URL may be relative: it is resolved against TelronexApi.BaseUri, and an absolute URL
        // stays as it is. When neither works the method returns and the current avatar is kept.
        if (!Uri.TryCreate(TelronexApi.BaseUri, url, out var uri)) return;
        // The stack is captured now because Hero replaces _av on each reload; a picture that
        // arrives late goes into the stack that requested it.
        var stack = _av;
        Ui.LoadAsync(uri, tex =>
        {
            var img = Ui.Avatar(92);
            img.SetFromPaintable(tex);
            // Any earlier picture is removed first because names in a Gtk.Stack must be unique;
            // adding a second "img" child would fail.
            var old = stack.GetChildByName("img");
            if (old is not null) stack.Remove(old);
            stack.AddNamed(img, "img");
            stack.SetVisibleChildName("img");
        });
    }

    /// <summary>Escolhe uma imagem (até 5 MB) e envia como avatar.</summary>
    private async Task PickAvatarAsync(Widget anchor)
    {
        var dialog = FileDialog.New();
        var filter = FileFilter.New();
        // Only JPEG, PNG and WebP files are offered in the dialog.
        foreach (var mime in new[] { "image/jpeg", "image/png", "image/webp" })
            filter.AddMimeType(mime);
        var filters = Gio.ListStore.New(FileFilter.GetGType());
        filters.Append(filter);
        dialog.SetFilters(filters);
        Gio.File? file;
        try
        {
            // OpenAsync raises GLib.GException when the dialog is dismissed, and that is treated
            // as a cancel with no message. The page root is cast to a window so the dialog has a
            // parent.
            file = await dialog.OpenAsync((Gtk.Window)_page.GetRoot()!);
        }
        catch (GLib.GException)
        {
            return;                 // cancelado
        }
        var path = file?.GetPath();
        if (path == null) return;
        // The whole file is read before the size check against AvatarMaxBytes, which comes from
        // AccountService through the static import.
        var bytes = await System.IO.File.ReadAllBytesAsync(path);
        if (bytes.Length > AvatarMaxBytes)
        {
            await AccountGtk.AlertAsync(anchor, "Max 5MB");
            return;
        }
        try
        {
            // The upload returns the stored URL. Only a non-empty URL updates the picture; an
            // empty one leaves the old avatar with no message.
            var url = await _svc.UploadAvatarAsync(bytes, System.IO.Path.GetFileName(path), default);
            if (!string.IsNullOrEmpty(url)) ShowAvatar(url);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("avatar: " + ex.Message);
            await AccountGtk.AlertAsync(anchor, "Upload failed");
        }
    }

    /// <summary>Troca de e-mail em dois passos: senha atual e envio do código, depois a
    /// confirmação com o código.</summary>
    private Box EmailBox(Label emailText)
    {
        var box = AccountGtk.VBox(10);
        box.SetSizeRequest(440, -1);
        box.SetHalign(Align.Start);
        box.SetMarginTop(8);
        // Two-step form. The visibility of codeField is the step marker: hidden means step one
        // (address and current password), shown means step two (confirmation code).
        var newEmail = AccountGtk.Input("", AccountGtk.A("m.newemail"), 0, "novo@email.com");
        newEmail.SetInputPurpose(InputPurpose.Email);
        var pw = AccountGtk.Password(AccountGtk.A("m.curpw"));
        var code = AccountGtk.Input("", AccountGtk.A("m.code"), 6, "000000");
        code.SetInputPurpose(InputPurpose.Digits);
        var pwField = AccountGtk.Field(AccountGtk.A("m.curpw"), pw);
        var codeField = AccountGtk.Field(AccountGtk.A("m.code"), code);
        codeField.SetVisible(false);
        var action = AccountGtk.Primary(AccountGtk.A("m.sendcode"), false);
        var msg = AccountGtk.Msg();
        box.Append(AccountGtk.Field(AccountGtk.A("m.newemail"), newEmail));
        box.Append(pwField);
        box.Append(codeField);
        box.Append(action);
        box.Append(msg);
        // Lets the toggle in Hero and the success path below return the form to step one without
        // the fields being rebuilt. The typed address and password are left in place.
        _resetEmail = () =>
        {
            codeField.SetVisible(false);
            pwField.SetVisible(true);
            action.SetLabel(AccountGtk.A("m.sendcode"));
            AccountGtk.Say(msg, "", true);
        };
        action.OnClicked += async (_, _) =>
        {
            // The same button drives both steps, so the step is chosen from codeField's visibility
            // on each click.
            if (!codeField.GetVisible())
            {
                // The address is trimmed and lower-cased, and only checked for being non-empty and
                // containing "@": " A@B " becomes "a@b" and passes, "abc" is rejected before any
                // request.
                var address = newEmail.GetText().Trim().ToLowerInvariant();
                if (address.Length == 0 || !address.Contains('@'))
                {
                    AccountGtk.Say(msg, AccountGtk.A("m.erremail"), false);
                    return;
                }
                try
                {
                    // Sends the new address with the current password. Only after the server
                    // accepts does the form switch to the code step; on failure it stays on step
                    // one.
                    await _svc.ChangeEmailAsync(address, pw.GetText(), default);
                    codeField.SetVisible(true);
                    pwField.SetVisible(false);
                    action.SetLabel(AccountGtk.A("m.confirmemail"));
                    AccountGtk.Say(msg, AccountGtk.A("m.codesent"), true);
                }
                catch (ApiException ex)
                {
                    // EmailError turns the exception into a text key, which is resolved for the
                    // current language.
                    AccountGtk.Say(msg, Strings.Get(L, AccountService.EmailError(ex)), false);
                }
            }
            else
            {
                try
                {
                    // The server replies with the address now on the account, and the header label
                    // shows it; a null reply clears the label.
                    var now = await _svc.VerifyNewEmailAsync(code.GetText().Trim(), default);
                    emailText.SetText(now ?? "");
                    AccountGtk.Say(msg, AccountGtk.A("m.emailok"), true);
                    // Leaves the success message visible for 1.4 s before the form closes and is
                    // reset for the next change.
                    await Task.Delay(1400);
                    box.SetVisible(false);
                    _resetEmail?.Invoke();
                }
                catch (ApiException)
                {
                    AccountGtk.Say(msg, AccountGtk.A("m.errcode"), false);
                }
            }
        };
        return box;
    }

    /// <summary>O @ público do dono: limpa enquanto digita, confere a disponibilidade com um
    /// pequeno atraso e salva ao sair do campo.</summary>
    private Box OwnerHandle()
    {
        var wrap = AccountGtk.VBox(0);
        wrap.SetMarginTop(10);
        wrap.SetHalign(Align.Start);
        wrap.SetSizeRequest(320, -1);
        var cap = Ui.Label(AccountGtk.A("h.owner"), "ory-ai-hcap");
        cap.SetMarginBottom(4);
        wrap.Append(cap);
        var field = AccountGtk.HBox(0);
        field.AddCssClass("ory-ai-handle");
        field.Append(Ui.Label("@", "ory-ai-at"));
        var input = Entry.New();
        input.SetMaxLength(30);
        input.SetHexpand(true);
        input.AddCssClass("ory-ai-handle-in");
        input.SetTooltipText(AccountGtk.A("h.owner"));
        field.Append(input);
        var state = Ui.Label("", "ory-ai-hstate");
        field.Append(state);
        wrap.Append(field);
        var hint = Ui.Label(AccountGtk.A("h.hown"), "ory-ai-hint", true);
        hint.SetMarginTop(4);
        wrap.Append(hint);
        // savedHandle is the handle the server holds; generation counts edits so that replies to
        // older keystrokes can be recognised and dropped.
        var savedHandle = "";
        var generation = 0;

        input.OnChanged += (_, _) =>
        {
            // CleanHandle normalises the typed text. When it changes the text, SetText raises
            // OnChanged again with the clean value, so this pass returns and the check runs in
            // that nested pass. SetPosition(-1) moves the cursor to the end.
            var clean = AccountService.CleanHandle(input.GetText());
            if (clean != input.GetText())
            {
                input.SetText(clean);
                input.SetPosition(-1);
                return;
            }
            // Each real edit takes a new generation number, which invalidates any check still
            // waiting from earlier edits.
            var mine = ++generation;
            // Nothing to check when the field is empty or equals the saved handle; the state label
            // is cleared instead.
            if (clean.Length == 0 || clean == savedHandle)
            {
                Show("", true);
                return;
            }
            // A checking message is shown at once; CheckAsync runs without being awaited, so
            // typing is not blocked.
            Show(AccountGtk.A("h.chk"), null);
            CheckAsync(clean, mine);
        };
        AccountGtk.OnLeave(input, () => SaveAsync());
        LoadHandleAsync();
        return wrap;

        void Show(string text, bool? good)
        {
            state.SetText(text);
            state.RemoveCssClass("ory-ok");
            state.RemoveCssClass("ory-error");
            if (good.HasValue) state.AddCssClass(good.Value ? "ory-ok" : "ory-error");
        }

        async Task CheckAsync(string clean, int mine)
        {
            // Debounce of 350 ms. Typing three characters within that time gives generations 1, 2
            // and 3; the checks holding 1 and 2 find generation has moved and return, and only the
            // third reaches the server.
            await Task.Delay(350);
            if (mine != generation) return;     // ainda digitando
            try
            {
                var r = await _svc.CheckHandleAsync(clean, L, default);
                // Compared again after the request, because the user may have typed while it was
                // in flight; a late reply for an older value is not shown.
                if (mine == generation)
                    Show(r.Available ? "✓ " + AccountGtk.A("h.ok") : r.Reason ?? "", r.Available);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("owner handle check: " + ex.Message);
            }
        }

        async Task SaveAsync()
        {
            var handle = input.GetText().Trim();
            // No request when the trimmed text equals the saved handle; an empty text that differs
            // from it is sent, which asks the server to clear the handle.
            if (handle == savedHandle) return;
            try
            {
                var r = await _svc.SaveHandleAsync(handle, L, default);
                if (r.Ok)
                {
                    // The server's form of the handle becomes the baseline. SetText raises
                    // OnChanged, which finds the text equal to the baseline and clears the state
                    // label; the Show below then writes the saved mark.
                    savedHandle = r.Handle ?? "";
                    input.SetText(savedHandle);
                    Show(savedHandle.Length > 0 ? "✓ " + AccountGtk.A("h.saved") : "", true);
                    return;
                }
                // A refused handle shows the server's reason and keeps the typed text and the old
                // baseline.
                Show(r.Reason ?? "", false);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("owner handle save: " + ex.Message);
            }
        }

        async Task LoadHandleAsync()
        {
            try
            {
                var r = await _svc.HandlesAsync(default);
                // Loading sets the field text, which raises OnChanged with a text equal to the new
                // baseline, so no availability check is started.
                savedHandle = r.Owner ?? "";
                input.SetText(savedHandle);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("owner handle: " + ex.Message);
            }
        }
    }

    /// <summary>Verificação: nível 1 é o telefone, nível 2 a identidade.</summary>
    private Box Verification()
    {
        var box = AccountGtk.VBox(12);
        // The "..." placeholder stays until KycAsync replaces it; if the first status call fails
        // it is never replaced.
        box.Append(AccountGtk.Sub("..."));
        KycAsync(box, false);
        return AccountGtk.Section(AccountGtk.A("kyc.t"), box);
    }

    private static Box KycCard(Widget child, bool dim = false)
    {
        var card = AccountGtk.VBox(0);
        card.AddCssClass("ory-acct-card2");
        // The "dim" style class is added for a level that cannot be started yet.
        if (dim) card.AddCssClass("dim");
        card.Append(child);
        return card;
    }

    private static Box KycHead(string title, bool done)
    {
        var head = AccountGtk.HBox(10);
        var t = AccountGtk.Text(title, "ory-acct-strong", true);
        t.SetHexpand(true);
        head.Append(t);
        if (done)
        {
            var ok = AccountGtk.HBox(6);
            var ico = Ui.Fa("\uF058", 13, false);
            ico.AddCssClass("ory-acct-ok");
            ok.Append(ico);
            ok.Append(Ui.Label(AccountGtk.A("kyc.ok"), "ory-acct-ok"));
            head.Append(ok);
        }
        return head;
    }

    /// <summary>
    /// Rebuilds the verification box from server status. refreshIdentity is passed to KycAsync in
    /// the service; the identity watcher uses true and the redraws after a step use false. On a
    /// failed status call the box keeps what it showed before.
    /// </summary>
    private async Task KycAsync(Box box, bool refreshIdentity)
    {
        KycStatus st;
        try
        {
            st = await _svc.KycAsync(refreshIdentity, default);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("kyc: " + ex.Message);
            return;
        }
        AccountGtk.Clear(box);
        // An exempt account shows a single card and none of the two levels.
        if (st.Exempt)
        {
            box.Append(KycCard(AccountGtk.Text(AccountGtk.A("kyc.ex"), "ory-acct-strong", false)));
            return;
        }
        box.Append(AccountGtk.Sub(AccountGtk.A("kyc.why")));

        var phone = AccountGtk.VBox(4);
        phone.Append(KycHead(AccountGtk.A("kyc.l1"), st.PhoneVerified));
        // The masked number is appended only when the phone is verified and a number was returned.
        var phoneSub = AccountGtk.Text(AccountGtk.A("kyc.l1d")
            + (st.PhoneVerified && !string.IsNullOrEmpty(st.Phone) ? " · " + AccountService.MaskPhone(st.Phone) : ""),
            "ory-acct-sub", true);
        phoneSub.SetMarginBottom(6);
        phone.Append(phoneSub);
        if (!st.PhoneVerified)
        {
            // PhoneField returns the field, a getter for the entered number, and a third value
            // that is not needed here.
            var (phoneField, phoneGet, _) = AccountGtk.PhoneField("", AccountGtk.A("kyc.ph"), null, AccountGtk.A("kyc.ph"));
            phoneField.SetHexpand(true);
            var send = AccountGtk.Primary(AccountGtk.A("kyc.send"), false);
            var code = AccountGtk.Input("", AccountGtk.A("kyc.code"), 6, AccountGtk.A("kyc.code"));
            code.SetHexpand(true);
            var confirm = AccountGtk.Primary(AccountGtk.A("kyc.conf"), false);
            var sendRow = AccountGtk.HBox(8);
            sendRow.Append(phoneField);
            sendRow.Append(send);
            var codeRow = AccountGtk.HBox(8);
            codeRow.Append(code);
            codeRow.Append(confirm);
            codeRow.SetVisible(false);
            var m1 = AccountGtk.Msg();
            phone.Append(sendRow);
            phone.Append(codeRow);
            phone.Append(m1);
            // The button is disabled during the request to block a second send. SafeKyc turns a
            // server error into a failed result with a null error code, which is then shown as
            // "send".
            send.OnClicked += async (_, _) =>
            {
                send.SetSensitive(false);
                var r = await SafeKyc(() => _svc.KycPhoneStartAsync(phoneGet(), L, default));
                send.SetSensitive(true);
                if (r.Ok)
                {
                    AccountGtk.Say(m1, AccountGtk.A("kyc.sent"), true);
                    codeRow.SetVisible(true);
                    code.GrabFocus();
                }
                else AccountGtk.Say(m1, KycError(r.Error ?? "send"), false);
            };
            // A correct code reloads the whole verification box, which now renders level one as
            // done and enables level two. A failed result with no code is shown as "wrong".
            confirm.OnClicked += async (_, _) =>
            {
                var r = await SafeKyc(() => _svc.KycPhoneVerifyAsync(code.GetText().Trim(), default));
                if (r.Ok) await KycAsync(box, false);
                else AccountGtk.Say(m1, KycError(r.Error ?? "wrong"), false);
            };
        }
        box.Append(KycCard(phone));

        var ident = AccountGtk.VBox(4);
        ident.Append(KycHead(AccountGtk.A("kyc.l2"), st.IdVerified));
        var identSub = AccountGtk.Text(AccountGtk.A("kyc.l2d"), "ory-acct-sub", true);
        identSub.SetMarginBottom(6);
        ident.Append(identSub);
        if (!st.IdVerified)
        {
            // While the server reports "processing", only the pending text is shown and no new
            // identity check can be started.
            if (st.IdStatus == "processing")
            {
                ident.Append(AccountGtk.Text(AccountGtk.A("kyc.pend"), "ory-acct-strong", false));
            }
            else
            {
                var idb = AccountGtk.Primary(AccountGtk.A("kyc.idb"), false);
                idb.SetHalign(Align.Start);
                idb.SetSensitive(st.PhoneVerified);     // identidade só depois do telefone
                var m2 = AccountGtk.Msg();
                idb.OnClicked += async (_, _) =>
                {
                    idb.SetSensitive(false);
                    // The button stays disabled after a successful start. It is re-enabled only
                    // when the start fails or returns no URL.
                    var r = await SafeKyc(() => _svc.KycIdentityStartAsync(L, default));
                    if (r.Ok && !string.IsNullOrEmpty(r.Url))
                    {
                        AccountGtk.OpenUri(idb, new Uri(r.Url));
                        // After the browser opens, WatchAsync calls this callback until it returns
                        // true. It asks with refreshIdentity = true and stops, redrawing the box,
                        // once the identity is verified or in processing.
                        AccountGtk.WatchAsync(async () =>
                        {
                            var now = await _svc.KycAsync(true, default);
                            if (!now.IdVerified && now.IdStatus != "processing") return false;
                            await KycAsync(box, false);
                            return true;
                        }, 60, 10);
                    }
                    else
                    {
                        idb.SetSensitive(true);
                        AccountGtk.Say(m2, AccountGtk.A("kyc.e_identity"), false);
                    }
                };
                ident.Append(idb);
                ident.Append(m2);
            }
        }
        // The identity card is dimmed while level one is missing; its button was disabled above
        // for the same reason.
        box.Append(KycCard(ident, !st.PhoneVerified));
    }

    /// <summary>
    /// Looks for the key "acct.kyc.e_" plus the code in the strings for L. A code with no text
    /// falls back to the generic send error, so an unknown code like "timeout" still shows a
    /// message.
    /// </summary>
    private static string KycError(string code)
        => Strings.Has(L, "acct.kyc.e_" + code) ? AccountGtk.A("kyc.e_" + code) : AccountGtk.A("kyc.e_send");

    /// <summary>
    /// Keeps every KYC button handler free of try/catch: an ApiException is logged and becomes a
    /// failed result with no error and no URL.
    /// </summary>
    private static async Task<KycResult> SafeKyc(Func<Task<KycResult>> call)
    {
        try
        {
            return await call();
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("kyc: " + ex.Message);
            return new KycResult(false, null, null);
        }
    }

    private static Widget DeveloperCard()
    {
        var row = AccountGtk.HBox(8);
        var ico = Ui.Fa("\uF121", 13, false);
        ico.AddCssClass("ory-accent");
        row.Append(ico);
        row.Append(Gtk.Label.New("Developer"));
        var b = Button.New();
        b.SetChild(row);
        b.AddCssClass("ory-acct-link");
        b.SetHalign(Align.Start);
        b.SetTooltipText("Developer");
        // Opens the developer page for the current language in the system browser.
        b.OnClicked += (_, _) => AccountGtk.OpenUri(b, AccountService.DeveloperUrl(L));
        var card = AccountGtk.VBox(0);
        card.AddCssClass("ory-dash-card");
        card.AddCssClass("ory-acct-sec");
        card.Append(b);
        return card;
    }

    /// <summary>Segurança: formas de entrar, senha, 2FA, MCPs vinculados e Alexa.</summary>
    private Box Security()
    {
        // Security creates new widgets for every field it owns, so DrawSignin, TwoFaStatusAsync
        // and AlexaAsync write into the widgets of the current build after a reload.
        _signin = AccountGtk.VBox(0);
        _signinMsg = AccountGtk.Msg();
        _pwTitle = Ui.Label(AccountGtk.A("m.pw"), "ory-acct-subtitle");
        _pwHint = AccountGtk.Sub(AccountGtk.A("m.si_create_pw_hint"));
        _twoFaState = Gtk.Label.New("");
        _twoFaState.AddCssClass("ory-acct-email");
        _twoFaIcon = Ui.Fa("\uF3ED", 12, false);
        _twoFaBox = AccountGtk.VBox(10);
        _mcp = AccountGtk.VBox(8);
        _alexaState = Gtk.Label.New("");
        _alexaState.SetXalign(0);
        _alexaGo = AccountGtk.Primary("", false);
        _alexaOff = AccountGtk.Ghost("");

        var b = AccountGtk.VBox(8);
        b.Append(Ui.Label(AccountGtk.A("m.signin"), "ory-acct-subtitle"));
        b.Append(AccountGtk.Sub(AccountGtk.A("m.signin_sub")));
        _signin.Append(AccountGtk.Sub("..."));
        b.Append(_signin);
        b.Append(_signinMsg);
        b.Append(AccountGtk.Rule());

        b.Append(_pwTitle);
        // The create-password hint starts hidden; DrawSignin shows it when the account has no
        // password.
        _pwHint.SetVisible(false);
        b.Append(_pwHint);
        var cur = AccountGtk.Password(AccountGtk.A("m.curpw"));
        _pwCurField = AccountGtk.Field(AccountGtk.A("m.curpw"), cur);
        b.Append(_pwCurField);
        _pwNew = AccountGtk.Password(AccountGtk.A("m.pwnew"));
        b.Append(AccountGtk.Field(AccountGtk.A("m.pwnew"), _pwNew));
        var conf = AccountGtk.Password(AccountGtk.A("m.pwconf"));
        b.Append(AccountGtk.Field(AccountGtk.A("m.pwconf"), conf));
        _pwBtn = AccountGtk.Primary(AccountGtk.A("m.savepw"), false);
        var pwMsg = AccountGtk.Msg();
        // Captured once so the click handler always uses the entry created in this build, even
        // though _pwNew is nullable.
        var newPw = _pwNew;
        _pwBtn.OnClicked += async (_, _) =>
        {
            AccountGtk.Say(pwMsg, "", true);
            // PasswordProblem returns a text key when the new password and its confirmation are
            // not acceptable, or null when they are; the server is not called in the first case.
            var problem = AccountService.PasswordProblem(newPw.GetText(), conf.GetText());
            if (problem != null)
            {
                AccountGtk.Say(pwMsg, Strings.Get(L, problem), false);
                return;
            }
            try
            {
                await _svc.ChangePasswordAsync(cur.GetText(), newPw.GetText(), default);
                // All three fields are cleared only on success; after a failure the typed values
                // stay for a retry.
                cur.SetText("");
                newPw.SetText("");
                conf.SetText("");
                AccountGtk.Flash(pwMsg, AccountGtk.A("m.pwok"), true, 1600);
            }
            catch (ApiException ex)
            {
                // A null status means no HTTP reply came back, and only "✗" is shown; a reply with
                // a status shows the password error text.
                AccountGtk.Say(pwMsg, ex.Status == null ? "✗" : AccountGtk.A("m.errpw"), false);
            }
            // After either outcome the sign-in methods are read again 1.5 s later. That is how a
            // newly created password flips the form's title, button and current-password field
            // through DrawSignin.
            await Task.Delay(1500);
            await SigninAsync();
        };
        b.Append(_pwBtn);
        b.Append(pwMsg);
        b.Append(AccountGtk.Rule());

        var twoFa = AccountGtk.HBox(7);
        var twoFaTitle = Ui.Label(AccountGtk.A("m.twofa"), "ory-acct-strong");
        twoFaTitle.SetHexpand(true);
        twoFa.Append(twoFaTitle);
        twoFa.Append(_twoFaIcon);
        twoFa.Append(_twoFaState);
        twoFa.Append(Ui.Fa("\uF054", 10, false));
        var twoFaBtn = Button.New();
        twoFaBtn.SetChild(twoFa);
        twoFaBtn.AddCssClass("ory-acct-twofa");
        twoFaBtn.SetTooltipText(AccountGtk.A("m.twofa"));
        _twoFaBox.SetVisible(false);
        // The panel loads its content each time it opens, so it reflects whether two-factor is on
        // at that moment.
        twoFaBtn.OnClicked += (_, _) =>
        {
            var open = !_twoFaBox.GetVisible();
            _twoFaBox.SetVisible(open);
            if (open) TwoFaLoadAsync();
        };
        b.Append(twoFaBtn);
        b.Append(_twoFaBox);
        b.Append(AccountGtk.Rule());

        b.Append(Ui.Label(AccountGtk.A("mcp.title"), "ory-acct-subtitle"));
        b.Append(AccountGtk.Sub(AccountGtk.A("mcp.sub")));
        b.Append(_mcp);
        b.Append(AccountGtk.Rule());

        var alexaHead = AccountGtk.HBox(7);
        var alexaIco = Ui.FaBrand("\uF270", 13);
        alexaIco.AddCssClass("ory-cyan");
        alexaHead.Append(alexaIco);
        alexaHead.Append(Ui.Label(AccountGtk.A("alexa.t"), "ory-acct-subtitle"));
        b.Append(alexaHead);
        b.Append(AccountGtk.Sub(AccountGtk.A("alexa.sub")));
        var alexaRow = AccountGtk.HBox(10);
        _alexaState.SetHexpand(true);
        alexaRow.Append(_alexaState);
        _alexaGo.OnClicked += (_, _) =>
        {
            // Opens the link page for the current language and then watches for a new link.
            AccountGtk.OpenUri(_alexaGo, AccountService.AlexaConnectUrl(L));
            WatchAlexaAsync();
        };
        _alexaOff.SetVisible(false);
        _alexaOff.OnClicked += async (_, _) =>
        {
            // Unlinking asks for a destructive confirmation first; the button is disabled during
            // the request and re-enabled afterwards whatever the outcome.
            if (!await AccountGtk.ConfirmAsync(_alexaOff, AccountGtk.A("alexa.ask"), destructive: true)) return;
            _alexaOff.SetSensitive(false);
            try
            {
                await _svc.AlexaUnlinkAsync(default);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("alexa unlink: " + ex.Message);
            }
            _alexaOff.SetSensitive(true);
            await AlexaAsync();
        };
        alexaRow.Append(_alexaGo);
        alexaRow.Append(_alexaOff);
        b.Append(alexaRow);

        // The four loaders run without being awaited, so the section appears with placeholders and
        // fills in as each reply arrives.
        SigninAsync();
        TwoFaStatusAsync();
        McpAsync();
        AlexaAsync();
        return AccountGtk.Section(AccountGtk.A("m.security"), b);

        // Depois de abrir o vínculo no navegador, acompanha até aparecer um vínculo novo.
        async Task WatchAlexaAsync()
        {
            // Compares link counts, not a yes/no flag, so re-linking an account that already had
            // one link (1) is only noticed when the count reaches 2. AlexaAsync returns -1 on
            // failure, so when the first read fails any later successful read, even 0, ends the
            // watch.
            var before = await AlexaAsync();
            await AccountGtk.WatchAsync(async () => await AlexaAsync() > before, 24, 5);
        }
    }

    private async Task SigninAsync()
    {
        try
        {
            var methods = await _svc.SigninMethodsAsync(default);
            DrawSignin(methods);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("signin methods: " + ex.Message);
        }
    }

    /// <summary>
    /// Redraws the sign-in list from one server reply: a row per provider in SocialProviders, then
    /// the password row, then the password form's labels. A provider missing from Linked or
    /// CanUnlink, or a null dictionary, counts as false.
    /// </summary>
    private void DrawSignin(SigninMethods m)
    {
        AccountGtk.Clear(_signin);
        foreach (var (key, label) in AccountService.SocialProviders)
        {
            var linked = m.Linked != null && m.Linked.TryGetValue(key, out var on) && on;
            var canUnlink = m.CanUnlink != null && m.CanUnlink.TryGetValue(key, out var can) && can;
            var info = AccountGtk.VBox(0);
            info.Append(Ui.Label(label, "ory-acct-strong"));
            info.Append(Ui.Label(AccountGtk.A(linked ? "m.si_linked" : "m.si_notlinked"),
                linked ? "ory-acct-on" : "ory-acct-offtxt"));
            Button btn;
            // Linked providers get an unlink chip, and unlinked ones a link chip. When the server
            // says a provider cannot be unlinked, the chip is disabled with an explanation instead
            // of a handler.
            if (linked)
            {
                btn = AccountGtk.Ghost(AccountGtk.A("m.si_unlink"), chip: true);
                if (!canUnlink)
                {
                    // a última forma de entrar não pode ser desvinculada
                    btn.SetSensitive(false);
                    btn.SetTooltipText(AccountGtk.A("m.si_last"));
                }
                else btn.OnClicked += async (_, _) => await UnlinkAsync(btn, key);
            }
            else
            {
                btn = AccountGtk.Ghost(AccountGtk.A("m.si_link"), chip: true);
                btn.OnClicked += async (_, _) => await LinkAsync(btn, key);
            }
            // Icon chosen by provider key, with a fallback glyph for any other key.
            var icon = Ui.FaBrand(key switch
            {
                "google" => "\uF1A0",
                "apple" => "\uF179",
                "microsoft" => "\uF3CA",
                _ => "\uF270",
            }, 17);
            icon.SetSizeRequest(22, -1);
            _signin.Append(AccountGtk.ListRow(icon, info, btn, border: true));
        }

        var pw = AccountGtk.VBox(0);
        pw.Append(Ui.Label(AccountGtk.A("m.si_password"), "ory-acct-strong"));
        pw.Append(Ui.Label(AccountGtk.A(m.HasPassword ? "m.si_pw_set" : "m.si_pw_none"),
            m.HasPassword ? "ory-acct-on" : "ory-acct-offtxt"));
        Button? create = null;
        // Without a password the row gets a chip that moves focus to the new-password entry of the
        // form below.
        if (!m.HasPassword)
        {
            create = AccountGtk.Ghost(AccountGtk.A("m.si_create_pw"), chip: true);
            create.OnClicked += (_, _) => _pwNew?.GrabFocus();
        }
        var keyIcon = Ui.Fa("\uF084", 16, false);
        keyIcon.SetSizeRequest(22, -1);
        _signin.Append(AccountGtk.ListRow(keyIcon, pw, create, border: false));

        // Without a password the form becomes a create-password form: title and button change, the
        // hint shows and the current-password field hides, since there is nothing to confirm.
        _pwTitle.SetText(AccountGtk.A(m.HasPassword ? "m.pw" : "m.si_create_pw"));
        _pwBtn?.SetLabel(AccountGtk.A(m.HasPassword ? "m.savepw" : "m.si_create_pw"));
        _pwHint.SetVisible(!m.HasPassword);
        _pwCurField?.SetVisible(m.HasPassword);
    }

    private async Task LinkAsync(Widget from, string provider)
    {
        try
        {
            // An empty URL from the server is treated like a failure and nothing is opened.
            var url = await _svc.LinkUrlAsync(provider, default);
            if (string.IsNullOrEmpty(url))
            {
                AccountGtk.Say(_signinMsg, AccountGtk.A("m.si_link_fail"), false);
                return;
            }
            AccountGtk.OpenUri(from, new Uri(url));
            // After the browser opens, WatchAsync calls this callback until the provider appears
            // as linked; then the list is redrawn from that reply and the success message shown.
            AccountGtk.WatchAsync(async () =>
            {
                var now = await _svc.SigninMethodsAsync(default);
                if (now.Linked != null && now.Linked.TryGetValue(provider, out var on) && on)
                {
                    DrawSignin(now);
                    AccountGtk.Say(_signinMsg, AccountGtk.A("m.si_linked_ok"), true);
                    return true;
                }
                return false;
            }, 24, 5);
        }
        catch (ApiException)
        {
            AccountGtk.Say(_signinMsg, AccountGtk.A("m.si_link_fail"), false);
        }
    }

    private async Task UnlinkAsync(Widget anchor, string provider)
    {
        if (!await AccountGtk.ConfirmAsync(anchor, AccountGtk.A("m.si_confirm_unlink"), destructive: true)) return;
        try
        {
            // The unlink reply carries the new set of methods, so the list is redrawn without a
            // second request.
            var methods = await _svc.UnlinkAsync(provider, default);
            DrawSignin(methods);
            AccountGtk.Say(_signinMsg, AccountGtk.A("m.si_unlinked"), true);
        }
        catch (ApiException ex)
        {
            // A "last_method" detail gets the specific "last way to sign in" text; every other
            // failure uses the generic link failure text.
            AccountGtk.Say(_signinMsg, AccountGtk.A(ex.Detail == "last_method" ? "m.si_last" : "m.si_link_fail"), false);
        }
    }

    private async Task TwoFaStatusAsync()
    {
        try
        {
            // Updates only the summary row under the "2FA" button. Both style classes are removed
            // before one is added, so switching on or off never leaves both.
            var on = (await _svc.TwoFaStatusAsync(default)).Enabled;
            _twoFaState.SetText(AccountGtk.A(on ? "m.on" : "m.off"));
            _twoFaIcon.RemoveCssClass("ory-ok");
            _twoFaIcon.RemoveCssClass("ory-error");
            _twoFaIcon.AddCssClass(on ? "ory-ok" : "ory-error");
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("2fa status: " + ex.Message);
        }
    }

    /// <summary>Painel da 2FA: desligar (senha ou código) ou ligar (QR, segredo, código de 6
    /// dígitos e os códigos de reserva).</summary>
    private async Task TwoFaLoadAsync()
    {
        // Placeholder while the status loads; both branches below start by clearing it.
        AccountGtk.Clear(_twoFaBox);
        _twoFaBox.Append(AccountGtk.Sub("…"));
        try
        {
            var st = await _svc.TwoFaStatusAsync(default);
            AccountGtk.Clear(_twoFaBox);
            var msg = AccountGtk.Msg();
            // With two-factor on, the panel offers only disabling, using the current password or a
            // 6-digit code; both values are sent and the server decides which one counts.
            if (st.Enabled)
            {
                _twoFaBox.Append(AccountGtk.Sub(AccountGtk.A("m.disableintro")));
                var pwd = AccountGtk.Password(AccountGtk.A("m.curpw"));
                _twoFaBox.Append(AccountGtk.Field(AccountGtk.A("m.curpw"), pwd));
                var code = AccountGtk.Input("", AccountGtk.A("m.or6"), 6, null);
                _twoFaBox.Append(AccountGtk.Field(AccountGtk.A("m.or6"), code));
                var off = AccountGtk.Primary(AccountGtk.A("m.disable2fa"), true);
                off.OnClicked += async (_, _) =>
                {
                    try
                    {
                        await _svc.TwoFaDisableAsync(pwd.GetText(), code.GetText().Trim(), default);
                        // After disabling, the panel closes and the summary row is refreshed to
                        // "off".
                        _twoFaBox.SetVisible(false);
                        await TwoFaStatusAsync();
                    }
                    catch (ApiException ex)
                    {
                        AccountGtk.Say(msg, ex.Status == null ? "✗" : AccountGtk.A("m.errpw"), false);
                    }
                };
                _twoFaBox.Append(off);
                _twoFaBox.Append(msg);
                return;
            }

            // With two-factor off, opening the panel asks the server for setup data: QR image
            // bytes and the secret text.
            var setup = await _svc.TwoFaSetupAsync(default);
            _twoFaBox.Append(AccountGtk.Sub(AccountGtk.A("m.scan")));
            var qr = AccountService.QrBytes(setup);
            // The QR is drawn only when QrBytes returns data; the selectable secret below is there
            // for manual entry either way.
            if (qr != null)
            {
                var pic = Picture.NewForPaintable(Gdk.Texture.NewFromBytes(GLib.Bytes.New(qr)));
                pic.SetSizeRequest(180, 180);
                pic.SetCanShrink(false);
                var frame = AccountGtk.HBox(0);
                frame.AddCssClass("ory-acct-qr");
                frame.SetHalign(Align.Start);
                frame.Append(pic);
                _twoFaBox.Append(frame);
            }
            _twoFaBox.Append(Ui.Label(AccountGtk.A("m.cantscan"), "ory-acct-small"));
            var secret = Ui.Label(setup.Secret ?? "", "ory-acct-mono");
            secret.SetSelectable(true);
            _twoFaBox.Append(secret);
            var c6 = AccountGtk.Input("", AccountGtk.A("m.code6"), 6, null);
            c6.SetInputPurpose(InputPurpose.Digits);
            _twoFaBox.Append(AccountGtk.Field(AccountGtk.A("m.code6"), c6));
            var enable = AccountGtk.Primary(AccountGtk.A("m.enable2fa"), false);
            enable.OnClicked += async (_, _) =>
            {
                var typed = c6.GetText().Trim();
                // The code must be exactly six characters, all digits, before any request: "12345"
                // and "12a456" are rejected locally. char.IsDigit accepts any Unicode decimal
                // digit, not only 0–9.
                if (typed.Length != 6 || !typed.All(char.IsDigit))
                {
                    AccountGtk.Say(msg, AccountGtk.A("m.code6"), false);
                    return;
                }
                try
                {
                    var verified = await _svc.TwoFaVerifyAsync(typed, default);
                    // On success the setup widgets are replaced by the backup codes, one per line,
                    // selectable and with a copy button; a null list shows an empty block.
                    AccountGtk.Clear(_twoFaBox);
                    _twoFaBox.Append(Ui.Label(AccountGtk.A("m.twofaon"), "ory-acct-ok"));
                    _twoFaBox.Append(AccountGtk.Sub(AccountGtk.A("m.backupintro")));
                    var codes = verified.BackupCodes ?? new List<string>();
                    var list = Ui.Label(string.Join("\n", codes), "ory-acct-mono");
                    list.SetSelectable(true);
                    _twoFaBox.Append(list);
                    var copy = AccountGtk.Ghost(AccountGtk.A("m.copy"));
                    copy.OnClicked += (_, _) => AccountGtk.Copy(copy, string.Join("\n", codes));
                    _twoFaBox.Append(copy);
                    await TwoFaStatusAsync();
                }
                catch (ApiException ex)
                {
                    AccountGtk.Say(msg, ex.Status == null ? "✗" : AccountGtk.A("m.errcode"), false);
                }
            };
            _twoFaBox.Append(enable);
            _twoFaBox.Append(msg);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("2fa: " + ex.Message);
            AccountGtk.Clear(_twoFaBox);
            _twoFaBox.Append(Ui.Label("✗", "ory-error"));
        }
    }

    /// <summary>Clientes MCP vinculados à conta, com desvincular um ou todos.</summary>
    private async Task McpAsync()
    {
        List<McpLink> links;
        try
        {
            links = await _svc.McpLinksAsync(default);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("mcp: " + ex.Message);
            return;
        }
        AccountGtk.Clear(_mcp);
        if (links.Count == 0)
        {
            _mcp.Append(Ui.Label(AccountGtk.A("mcp.none"), "ory-acct-small"));
            return;
        }
        foreach (var f in links)
        {
            var info = AccountGtk.VBox(0);
            // A client with no name is shown as "MCP".
            info.Append(Ui.Label(string.IsNullOrEmpty(f.Client) ? "MCP" : f.Client, "ory-acct-strong"));
            info.Append(Ui.Label($"{AccountGtk.A("mcp.since")} {Date(f.CreatedAt, L)} · {AccountGtk.A("mcp.used")} {Date(f.LastUsed, L)}",
                "ory-acct-small"));
            var off = AccountGtk.Ghost(AccountGtk.A("mcp.off"));
            // The id is copied into a local so each row's handler sends its own link's id.
            var id = f.IdText;
            off.OnClicked += async (_, _) =>
            {
                // After confirming, the button is disabled and the list is reloaded whether the
                // unlink succeeded or not, so the rows reflect the server afterwards.
                if (!await AccountGtk.ConfirmAsync(off, AccountGtk.A("mcp.ask"), destructive: true)) return;
                off.SetSensitive(false);
                try
                {
                    await _svc.McpUnlinkAsync(id, default);
                    Toast(AccountGtk.A("mcp.done"));
                }
                catch (ApiException ex)
                {
                    Console.Error.WriteLine("mcp unlink: " + ex.Message);
                }
                await McpAsync();
            };
            _mcp.Append(AccountGtk.ListRow(null, info, off, border: true));
        }
        // The unlink-all button is added only when there are at least two links; with one, the row
        // button does the same thing.
        if (links.Count > 1)
        {
            var all = AccountGtk.Ghost(AccountGtk.A("mcp.alloff"));
            all.SetHalign(Align.Start);
            all.OnClicked += async (_, _) =>
            {
                if (!await AccountGtk.ConfirmAsync(all, AccountGtk.A("mcp.askall"), destructive: true)) return;
                try
                {
                    // A null id is what this page sends to remove every link at once.
                    await _svc.McpUnlinkAsync(null, default);
                }
                catch (ApiException ex)
                {
                    Console.Error.WriteLine("mcp unlink all: " + ex.Message);
                }
                await McpAsync();
            };
            _mcp.Append(all);
        }
    }

    /// <summary>Seção do computador: estado dele e as tarefas que ele executou.</summary>
    private Box ComputerSection()
    {
        _compState = AccountGtk.HBox(10);
        _compTasks = AccountGtk.VBox(0);
        _compActs = AccountGtk.HBox(8);
        _compActs.SetHalign(Align.End);
        var b = AccountGtk.VBox(10);
        b.Append(AccountGtk.Sub(AccountGtk.A("comp.sub")));
        b.Append(_compState);
        b.Append(_compTasks);
        b.Append(_compActs);
        _compCard = AccountGtk.Section(AccountGtk.A("comp.t"), b);
        // Hidden at build time; ComputerAsync shows it only when the status reports an available
        // computer.
        _compCard.SetVisible(false);    // só aparece quando há computador disponível
        ComputerAsync();
        return _compCard;
    }

    private async Task ComputerAsync()
    {
        ComputerStatus st;
        try
        {
            st = await _comp.StatusAsync(default);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("computer: " + ex.Message);
            return;
        }
        // With no computer available the method stops here, before any widget is touched.
        if (!st.Available) return;      // sem computador: a seção fica oculta
        _compCard.SetVisible(true);

        AccountGtk.Clear(_compState);
        var dot = AccountGtk.HBox();
        dot.AddCssClass("ory-acct-dot");
        dot.AddCssClass("big");
        if (st.Running) dot.AddCssClass("on");
        dot.SetValign(Align.Center);
        _compState.Append(dot);
        // Status line: running with a task shows the working text plus the goal cut to 90
        // characters (a 120-character goal shows its first 90); running with no task shows "on";
        // not running shows "off".
        var task = st.CurrentTask?.Goal ?? "";
        var status = AccountGtk.Text(st.Running
                ? (st.CurrentTask != null ? AccountGtk.A("comp.working")
                                            + (task.Length > 90 ? task[..90] : task)
                                          : AccountGtk.A("comp.on"))
                : AccountGtk.A("comp.off"),
            "ory-acct-strong");
        status.SetEllipsize(Pango.EllipsizeMode.End);
        _compState.Append(status);

        // Live view and stop buttons exist only while the computer is running.
        AccountGtk.Clear(_compActs);
        if (st.Running)
        {
            var live = AccountGtk.Ghost(AccountGtk.A("comp.live"), chip: true);
            live.OnClicked += async (_, _) =>
            {
                live.SetSensitive(false);
                try
                {
                    var link = await _comp.LiveAsync(default);
                    // Opens the live view only for an Ok reply with a URL; any other reply reloads
                    // the status, which may now show the computer as stopped.
                    if (link is { Ok: true } && !string.IsNullOrEmpty(link.Url))
                        AccountGtk.OpenUri(live, new Uri(link.Url!));
                    else await ComputerAsync();        // resposta inesperada: recarrega o estado
                }
                catch (ApiException ex)
                {
                    Console.Error.WriteLine("computer live: " + ex.Message);
                }
                live.SetSensitive(true);
            };
            var stop = AccountGtk.Ghost(AccountGtk.A("comp.stop"), danger: true);
            stop.OnClicked += async (_, _) =>
            {
                stop.SetSensitive(false);
                try
                {
                    await _comp.StopAsync(default);
                }
                catch (ApiException ex)
                {
                    Console.Error.WriteLine("computer stop: " + ex.Message);
                }
                // Waits 800 ms after the stop request before reading the status again, whether or
                // not the request failed.
                await Task.Delay(800);             // o controlador para num instante
                await ComputerAsync();
            };
            _compActs.Append(live);
            _compActs.Append(stop);
        }

        AccountGtk.Clear(_compTasks);
        // A null task list is treated as empty and shows the "none" text.
        var tasks = st.Tasks ?? new List<ComputerTask>();
        if (tasks.Count == 0)
        {
            _compTasks.Append(AccountGtk.Sub(AccountGtk.A("comp.none")));
            return;
        }
        var sub = AccountGtk.Text(AccountGtk.A("comp.tasks"), "ory-acct-small");
        sub.SetMarginBottom(6);
        _compTasks.Append(sub);
        foreach (var t in tasks)
        {
            var info = AccountGtk.VBox();
            var name = AccountGtk.Text(t.Goal ?? "", "ory-acct-strong");
            name.SetEllipsize(Pango.EllipsizeMode.End);
            info.Append(name);
            // "· N passos" é quantos passos a tarefa levou.
            var st2 = t.Status is "done" or "running" or "pending" or "cancelled"
                ? AccountGtk.A("comp.st." + t.Status) : t.Status ?? "";
            info.Append(AccountGtk.Text(st2 + " · " + ComputerService.When(t.UpdatedAt)
                + " · " + t.Steps + " " + AccountGtk.A("comp.steps"), "ory-acct-small"));
            Widget? video = null;
            // A video button is added only for tasks that report a video.
            if (t.Video)
            {
                var vb = AccountGtk.Ghost(AccountGtk.A("comp.video"));
                long id = t.Id;
                vb.OnClicked += async (_, _) => await OpenVideoAsync(vb, id);
                video = vb;
            }
            _compTasks.Append(AccountGtk.ListRow(null, info, video, border: true));
        }
    }

    /// <summary>Baixa o vídeo da tarefa e abre no player do sistema.</summary>
    private async Task OpenVideoAsync(Button b, long id)
    {
        b.SetSensitive(false);
        try
        {
            var bytes = await _comp.VideoAsync(id, default);
            // Saved in the temp folder under a name built from the task id, so opening the same
            // task again overwrites the same file.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"telronex-task-{id}.webm");
            await System.IO.File.WriteAllBytesAsync(path, bytes);
            // The absolute path becomes a file URI that the system opens with its default player.
            AccountGtk.OpenUri(b, new Uri(path));       // file:// — o player do sistema toca
        }
        catch (Exception ex) when (ex is ApiException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("computer video: " + ex.Message);
        }
        b.SetSensitive(true);
    }

    /// <summary>Painel MCP: servidores MCP externos que o cliente conectou, com as ferramentas
    /// de cada um.</summary>
    private Box McpToolsSection()
    {
        _mcpList = AccountGtk.VBox(0);
        var b = AccountGtk.VBox(10);
        b.Append(AccountGtk.Sub(AccountGtk.A("mcpt.sub")));
        b.Append(_mcpList);

        var name = AccountGtk.Input("", AccountGtk.A("mcpt.name"), 80, AccountGtk.A("mcpt.name"));
        var url = AccountGtk.Input("", "URL", 0, "https://.../mcp");
        // The header-name field starts with "Authorization", and its value is a password entry so
        // the secret is not shown while typed.
        var hdr = AccountGtk.Input("Authorization", "Authorization", 60, "Authorization");
        var val = AccountGtk.Password("Bearer ...");
        val.PlaceholderText = "Bearer ...";
        var afields = AccountGtk.VBox(8);
        afields.Append(AccountGtk.Two(name, url));
        afields.Append(AccountGtk.Two(hdr, val));
        b.Append(afields);
        var add = AccountGtk.Primary(AccountGtk.A("mcpt.add"), false);
        add.SetHalign(Align.End);
        var msg = AccountGtk.Text("", "ory-acct-msg", true);
        msg.AddCssClass("bad");
        add.OnClicked += async (_, _) =>
        {
            msg.SetText("...");
            // McpAddAsync returns an error text, or null when the server was added; the "..."
            // placeholder shows while it runs.
            var err = await _comp.McpAddAsync(name.GetText(), url.GetText(), hdr.GetText(), val.GetText(), default);
            msg.SetText(err ?? "");             // vazio = ok
            // On success name, URL and value are cleared, while the header name stays for the next
            // server; the list is reloaded in both cases.
            if (err == null) { name.SetText(""); url.SetText(""); val.SetText(""); }
            await McpToolsAsync();
        };
        b.Append(add);
        b.Append(msg);
        McpToolsAsync();
        return AccountGtk.Section(AccountGtk.A(""), b);
    }

    /// <summary>
    /// Rebuilds the list of external MCP servers. Unlike most loaders here, a failed read is
    /// treated as an empty list, so the "none" text replaces the old rows.
    /// </summary>
    private async Task McpToolsAsync()
    {
        List<McpServer> servers;
        try { servers = await _comp.McpServersAsync(default); }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("mcp servers: " + ex.Message);
            servers = new();
        }
        AccountGtk.Clear(_mcpList);
        if (servers.Count == 0)
        {
            _mcpList.Append(AccountGtk.Sub(AccountGtk.A("mcpt.none")));
            return;
        }
        foreach (var s in servers)
        {
            var info = AccountGtk.VBox();
            var head = AccountGtk.HBox(6);
            head.Append(AccountGtk.Text(s.Name ?? "", "ory-acct-strong"));
            var le = s.LastError ?? "";
            // A server with no last error shows "ok" and its tool count, and null tools count as
            // 0. An error is shown cut to 80 characters.
            var status = le.Length == 0
                ? $"{AccountGtk.A("mcpt.ok")} · {s.Tools?.Count ?? 0} {AccountGtk.A("mcpt.tools")}"
                : AccountGtk.A("mcpt.err") + ": " + (le.Length > 80 ? le[..80] : le);
            var see = AccountGtk.Text(status, "ory-acct-small");
            see.SetValign(Align.Center);
            head.Append(see);
            info.Append(head);
            // The tool preview lists at most six names after the URL: a server with nine tools
            // shows the count 9 and the first six names.
            var tools = s.Tools is { Count: > 0 }
                ? " · " + string.Join(", ", s.Tools.Take(6).Select(t => t.Name))
                : "";
            var url = AccountGtk.Text(s.Url + tools, "ory-acct-small");
            url.SetEllipsize(Pango.EllipsizeMode.End);
            info.Append(url);
            var actions = AccountGtk.HBox(6);
            long id = s.Id;
            var refresh = AccountGtk.Ghost(AccountGtk.A("mcpt.refresh"));
            refresh.OnClicked += async (_, _) =>
            {
                // The refresh button is disabled during the call; the list is rebuilt afterwards,
                // so it is replaced by a new enabled button rather than re-enabled.
                refresh.SetSensitive(false);
                await _comp.McpRefreshAsync(id, default);
                await McpToolsAsync();
            };
            var del = AccountGtk.Ghost(AccountGtk.A("mcpt.del"), danger: true);
            del.OnClicked += async (_, _) =>
            {
                try { await _comp.McpDeleteAsync(id, default); }
                catch (ApiException ex)
                {
                    Console.Error.WriteLine("mcp delete: " + ex.Message);
                }
                await McpToolsAsync();
            };
            actions.Append(refresh);
            actions.Append(del);
            _mcpList.Append(AccountGtk.ListRow(null, info, actions, border: true));
        }
    }

    // Dispositivos e apps conectados à conta; recarregam a cada minuto com a página visível.
    private Box _devList = AccountGtk.VBox(0);
    private Button _devAll = AccountGtk.Ghost("", danger: true);
    private Box _tvList = AccountGtk.VBox(0);

    /// <summary>
    /// Rebuilds the TV list. A failed read returns before clearing, so the old rows stay.
    /// </summary>
    private async Task TvsAsync()
    {
        List<TvDevice> tvs;
        try { tvs = await _svc.TvsAsync(default); }
        catch (ApiException ex) { Console.Error.WriteLine("tvs: " + ex.Message); return; }
        AccountGtk.Clear(_tvList);
        if (tvs.Count == 0)
        {
            _tvList.Append(AccountGtk.Sub(AccountGtk.A("tv.none")));
            return;
        }
        foreach (var t in tvs)
        {
            var info = AccountGtk.VBox();
            info.Append(Ui.Label(string.IsNullOrEmpty(t.Name) ? "TV" : t.Name, "ory-acct-strong"));
            // Only the four known modes get a label; any other mode adds nothing to the line.
            var ml = t.Mode is "owner" or "board" or "kds" or "room"
                ? " · " + AccountGtk.A("tv.modes." + t.Mode) : "";
            // The last-seen part is added only when the server sent a LastSeen value.
            info.Append(Ui.Label("TELRONEX TV" + ml + (string.IsNullOrEmpty(t.LastSeen) ? "" :
                " · " + AccountGtk.A("tv.off") + " " + Ago(t.LastSeen, L)), "ory-acct-small"));
            var rm = AccountGtk.Ghost(AccountGtk.A("tv.out"), danger: true);
            var idt = t.IdText;
            rm.OnClicked += async (_, _) =>
            {
                // Revoking asks for confirmation; the list is reloaded whether the revoke
                // succeeded or failed.
                if (!await AccountGtk.ConfirmAsync(rm, AccountGtk.A("tv.conf"), destructive: true)) return;
                try { await _svc.RevokeTvAsync(idt, default); }
                catch (ApiException ex) { Console.Error.WriteLine("tv revoke: " + ex.Message); }
                await TvsAsync();
            };
            _tvList.Append(AccountGtk.ListRow(AccountGtk.RoundIcon("\uF26C"), info, rm, border: true));
        }
    }
    private Box TvsSection()
    {
        _tvList = AccountGtk.VBox(0);
        _tvList.Append(AccountGtk.Sub("..."));
        var h = AccountGtk.VBox(10);
        h.Append(AccountGtk.Sub(AccountGtk.A("tv.sub")));
        h.Append(_tvList);
        TvsAsync();
        return AccountGtk.Section(AccountGtk.A("tv.t"), h);
    }
    /// <summary>
    /// Lets the host find a section by key. It returns null before the first load finishes and for
    /// keys not registered in LoadAsync.
    /// </summary>
    public Widget? SectionOf(string key)
        => _anchors.GetValueOrDefault(key);

    /// <summary>
    /// Fills a single shared slot with the overview of one member, so opening another member
    /// replaces the card. A failed read empties the slot.
    /// </summary>
    private async Task OverviewAsync(Box slot, string userId)
    {
        AccountGtk.Clear(slot);
        slot.Append(AccountGtk.Sub("…"));
        try
        {
            var o = await _svc.TeamOverviewAsync(userId, L);
            AccountGtk.Clear(slot);
            var s = AccountGtk.VBox(2);
            s.AddCssClass("ory-acct-card2");
            s.SetMarginTop(10);

            var title = AccountGtk.HBox(10);
            var t = Ui.Label(Tm("ovt").Replace("{n}", o.Name ?? ""), "ory-acct-strong");
            t.SetHexpand(true);
            title.Append(t);
            var x = IconAction("\uF00D", Strings.Get(L, "dm.close"));
            // The close button only empties the slot; no state is kept for the card.
            x.OnClicked += (_, _) => AccountGtk.Clear(slot);
            title.Append(x);
            s.Append(title);

            // Adds a label/value row to the card; it captures the card box s built above.
            void Row(string k, string v)
            {
                var r = AccountGtk.HBox(10);
                r.AddCssClass("ory-acct-row");
                var l = Ui.Label(k, "ory-acct-small");
                l.SetHexpand(true);
                r.Append(l);
                r.Append(Ui.Label(v, "ory-acct-strong"));
                s.Append(r);
            }
            Row(Tm("ai"), string.IsNullOrEmpty(o.AiName) ? "TELRONEX" : o.AiName);
            // With no channels the row shows the "none" text instead of an empty list.
            Row(Tm("ch"), (o.Channels ?? new()).Count > 0
                ? string.Join(", ", o.Channels!) : Tm("nn"));
            Row(Tm("conv"), Num(o.Conversations30d, L));
            Row(Tm("leads"), Num(o.Leads, L));
            Row(Tm("bk"), Num(o.BookingsUpcoming, L));
            Row(Tm("tk"), Num(o.TasksOpen, L));
            Row(Tm("it"), Num(o.InteractionsPeriod, L));
            // The last login is parsed with DateTimeOffset.TryParse and shown in local time with
            // the "g" short date-and-time pattern of the current culture; a null or unparsable
            // value shows "-".
            Row(Tm("last"), DateTimeOffset.TryParse(o.LastLoginAt, out var dt)
                ? dt.LocalDateTime.ToString("g") : "-");
            var note = AccountGtk.Text(Tm("priv"), "ory-acct-small", true);
            note.SetMarginTop(8);
            s.Append(note);
            slot.Append(s);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("team overview: " + ex.Message);
            AccountGtk.Clear(slot);
        }
    }

    private Box DevicesSection()
    {
        _devList = AccountGtk.VBox(0);
        _devList.Append(AccountGtk.Sub("..."));
        _devAll = AccountGtk.Ghost(AccountGtk.A("dev.all"), danger: true);
        _devAll.SetHalign(Align.End);
        // The disconnect-all button starts hidden; DevicesAsync shows it only when there is at
        // least one device or app.
        _devAll.SetVisible(false);
        _devAll.OnClicked += (_, _) => DevAllAsync();
        var b = AccountGtk.VBox(10);
        b.Append(AccountGtk.Sub(AccountGtk.A("dev.sub")));
        b.Append(_devList);
        b.Append(_devAll);
        DevicesAsync();
        return AccountGtk.Section(AccountGtk.A("dev.t"), b);
    }

    /// <summary>
    /// Rebuilds the device list from one reply: app and web sessions first, then devices. Null
    /// lists count as empty, and a failed read leaves the old list.
    /// </summary>
    private async Task DevicesAsync()
    {
        DevicesOut set;
        try
        {
            set = await _svc.DevicesAsync(default);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("devices: " + ex.Message); return;
        }
        var devs = set.Devices ?? new();
        var apps = set.Apps ?? new();
        // Visibility follows the combined count, so disconnect-all is offered whenever any session
        // is listed.
        _devAll.SetVisible(devs.Count + apps.Count > 0);
        AccountGtk.Clear(_devList);
        if (devs.Count + apps.Count == 0)
        {
            _devList.Append(AccountGtk.Sub(AccountGtk.A("dev.none")));
            return;
        }
        // Sessões de app e web na conta; as TVs ficam na seção própria.
        foreach (var a in apps)
        {
            // Any kind other than android, ios or web is treated as "app" for both the label and
            // the icon.
            var kind = a.Kind is "android" or "ios" or "web" ? a.Kind : "app";
            // Web sessions append the browser and OS, each preceded by " · " and skipped when
            // empty: browser B with an empty OS gives the web label plus " · B".
            var browser = AccountGtk.A("dev.apps." + kind)
                        + (kind == "web" ? string.Concat(new[] { a.Browser, a.Os }.Where(x => !string.IsNullOrEmpty(x)).Select(x => " · " + x)) : "");
            // The session flagged as this one gets a marker after its name.
            Widget? star = a.This ? Ui.Label("  " + AccountGtk.A("dev.thisBrowser"), "ory-acct-on") : null;
            var appInfo = AccountGtk.VBox();
            appInfo.Append(DevName(false, browser, star));
            appInfo.Append(SubLine(AccountGtk.A("dev.off") + " " + Ago(a.LastSeen, L)
                + (string.IsNullOrEmpty(a.CreatedAt) ? "" : " · " + AccountGtk.A("dev.since") + " " + Date(a.CreatedAt, L))));
            var appIcon = kind switch
            {
                "android" => AccountGtk.RoundIcon("\uF17B", regular: true),
                "ios"     => AccountGtk.RoundIcon("\uF179", regular: true),
                "web"     => AccountGtk.RoundIcon("\uF0AC"),
                _         => AccountGtk.RoundIcon("\uF3CD"),
            };
            var outBtn = AccountGtk.Ghost(AccountGtk.A("dev.out"), danger: true);
            var app = a;
            // Signing out an app asks for confirmation first and reloads the list afterwards.
            outBtn.OnClicked += async (_, _) =>
            {
                if (!await AccountGtk.ConfirmAsync(outBtn, AccountGtk.A("dev.appq"), destructive: true)) return;
                await _svc.SignOutAppAsync(app, default);
                await DevicesAsync();
            };
            _devList.Append(AccountGtk.ListRow(appIcon, appInfo, outBtn, border: true));
        }
        foreach (var dev in devs)
        {
            // Display name: the device name, else the browser, else "PC".
            var name = string.IsNullOrEmpty(dev.Name) ? (string.IsNullOrEmpty(dev.Browser) ? "PC" : dev.Browser) : dev.Name;
            Widget? star = dev.Preferred ? Ui.Label("  ★ " + AccountGtk.A("dev.isp"), "ory-acct-star") : null;

            var info = AccountGtk.VBox();
            info.Append(DevName(dev.Online, name!, star));
            info.Append(SubLine(dev.Browser + " · " + (dev.Online ? AccountGtk.A("dev.on") : AccountGtk.A("dev.off") + " " + Ago(dev.LastSeen, L))));
            // Ações direto na linha: preferir, renomear, desconectar.
            var actions = AccountGtk.HBox(6);
            string id = dev.DeviceId;
            // The prefer button is offered only on devices that are not already preferred; the
            // preferred one shows the star instead.
            if (!dev.Preferred)
            {
                var pref = AccountGtk.Ghost(AccountGtk.A("dev.pref"));
                pref.OnClicked += async (_, _) =>
                {
                    try { await _svc.PreferDeviceAsync(id, default); }
                    catch (ApiException ex) { Console.Error.WriteLine("device prefer: " + ex.Message); }
                    await DevicesAsync();
                };
                actions.Append(pref);
            }
            var ren = AccountGtk.Ghost(AccountGtk.A("dev.ren"));
            ren.OnClicked += async (_, _) =>
            {
                // The prompt starts with the current name. A null or empty answer cancels, so a
                // device name cannot be cleared from here.
                var novo = await AccountGtk.PromptAsync(ren, AccountGtk.A("dev.ask"), dev.Name ?? "");
                if (novo is not { Length: > 0 }) return;
                try { await _svc.RenameDeviceAsync(id, novo, default); }
                catch (ApiException ex) { Console.Error.WriteLine("device rename: " + ex.Message); }
                await DevicesAsync();
            };
            actions.Append(ren);
            var rm = AccountGtk.Ghost(AccountGtk.A("dev.out"), danger: true);
            rm.OnClicked += async (_, _) =>
            {
                if (!await AccountGtk.ConfirmAsync(rm, AccountGtk.A("dev.conf"), destructive: true)) return;
                try { await _svc.RevokeDeviceAsync(id, default); }
                catch (ApiException ex) { Console.Error.WriteLine("device revoke: " + ex.Message); }
                await DevicesAsync();
            };
            actions.Append(rm);
            _devList.Append(AccountGtk.ListRow(AccountGtk.RoundIcon("\uF390"), info, actions, border: true));
        }
    }
    /// <summary>Cabeçalho de uma linha de dispositivo: ponto de status + nome (e o extra, se houver).</summary>
    private static Box DevName(bool online, string name, Widget? extra = null)
    {
        var h = AccountGtk.HBox();
        var dot = AccountGtk.HBox();
        dot.AddCssClass("ory-acct-dot");
        if (online) dot.AddCssClass("on");
        dot.SetValign(Align.Center);
        h.Append(dot);
        var label = Ui.Label(name, "ory-acct-strong");
        label.SetEllipsize(EllipsizeMode.End);
        h.Append(label);
        if (extra is not null) h.Append(extra);
        return h;
    }
    private static Label SubLine(string text)
    {
        var l = Ui.Label(text, "ory-acct-small");
        // The 13 px start margin sets the second line in from the row's start.
        l.SetMarginStart(13);
        l.SetMarginTop(2);
        return l;
    }
    /// <summary>
    /// Asks for confirmation, then disconnects all sessions. When the server returns a non-empty
    /// string it replaces the session through Services.Session.SignIn before the alert is shown.
    /// The list is reloaded whatever happened.
    /// </summary>
    private async Task DevAllAsync()
    {
        if (!await AccountGtk.ConfirmAsync(_devAll, AccountGtk.A("dev.allq"), destructive: true)) return;
        _devAll.SetSensitive(false);
        try
        {
            var fresh = await _svc.DisconnectAllAsync(default);
            if (fresh is { Length: > 0 })
            {
                Services.Session.SignIn(fresh);
                await AccountGtk.AlertAsync(_devAll, AccountGtk.A("dev.alld"));
            }
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("disconnect all: " + ex.Message);
        }
        _devAll.SetSensitive(true);
        await DevicesAsync();
    }
    /// <summary>
    /// Returns the number of Alexa links and updates label, style and buttons from it: 0 shows "not
    /// linked" and hides the unlink button; 1 or more shows "linked" and relabels the connect
    /// button to "relink". Failure returns -1 and leaves the widgets as they were.
    /// </summary>
    private async Task<int> AlexaAsync()
    {
        try
        {
            var n = await _svc.AlexaLinksAsync(default);
            _alexaState.SetText(AccountGtk.A(n > 0 ? "alexa.on" : "alexa.no"));
            _alexaState.RemoveCssClass("ory-acct-on");
            _alexaState.RemoveCssClass("ory-acct-small");
            _alexaState.AddCssClass(n > 0 ? "ory-acct-on" : "ory-acct-small");
            _alexaGo.SetLabel(AccountGtk.A(n > 0 ? "alexa.re" : "alexa.go"));
            _alexaOff.SetLabel(AccountGtk.A("alexa.off"));
            _alexaOff.SetVisible(n > 0);
            return n;
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("alexa: " + ex.Message);
            return -1;             // falhou de verdade: a página avisa, não adivinha
        }
    }

    /// <summary>Excluir a conta: palavra de confirmação e senha, ou código por e-mail quando a
    /// conta não tem senha.</summary>
    private Box DeleteSection()
    {
        // The deletion form stays hidden until "open" is pressed. Whether it asks for a password
        // or an e-mail code depends on the sign-in methods, read on the first opening.
        var b = AccountGtk.VBox(10);
        b.Append(AccountGtk.Sub(AccountGtk.A("del.sub")));
        var open = AccountGtk.Primary(AccountGtk.A("del.open"), true);
        b.Append(open);
        var box = AccountGtk.VBox(10);
        box.SetVisible(false);
        var word = AccountGtk.Input("", AccountGtk.A("del.wordl"), 0, null);
        box.Append(AccountGtk.Field(AccountGtk.A("del.wordl"), word));
        var pw = AccountGtk.Password(AccountGtk.A("del.pw"));
        var pwField = AccountGtk.Field(AccountGtk.A("del.pw"), pw);
        pwField.SetVisible(false);
        box.Append(pwField);
        var codeBox = AccountGtk.VBox(10);
        codeBox.SetVisible(false);
        var send = AccountGtk.Primary(AccountGtk.A("del.send"), false);
        var code = AccountGtk.Input("", AccountGtk.A("del.code"), 6, null);
        codeBox.Append(send);
        codeBox.Append(AccountGtk.Field(AccountGtk.A("del.code"), code));
        box.Append(codeBox);
        var go = AccountGtk.Primary(AccountGtk.A("del.go"), true);
        var msg = AccountGtk.Msg();
        box.Append(go);
        box.Append(msg);
        b.Append(box);

        // null until the first opening reads the sign-in methods; later openings only toggle the
        // form. If that read fails, the form assumes a password (true).
        bool? hasPw = null;
        open.OnClicked += async (_, _) =>
        {
            box.SetVisible(!box.GetVisible());
            if (hasPw.HasValue) return;
            try
            {
                hasPw = (await _svc.SigninMethodsAsync(default)).HasPassword;
            }
            catch (ApiException)
            {
                hasPw = true;
            }
            // With a password, the password field shows; without one, the code box with its send
            // button shows instead.
            pwField.SetVisible(hasPw.GetValueOrDefault());
            codeBox.SetVisible(!hasPw.GetValueOrDefault());
        };
        send.OnClicked += async (_, _) =>
        {
            send.SetSensitive(false);
            AccountGtk.Say(msg, "", true);
            try
            {
                // The server returns the address the code went to, which replaces "{e}" in the
                // message; a null address leaves it empty.
                var to = await _svc.DeleteCodeAsync(L, default);
                AccountGtk.Say(msg, AccountGtk.A("del.sent").Replace("{e}", to ?? ""), true);
            }
            catch (ApiException ex)
            {
                AccountGtk.Say(msg, Strings.Get(L, AccountService.DeleteError(ex)), false);
            }
            send.SetSensitive(true);
        };
        go.OnClicked += async (_, _) =>
        {
            // The typed word must equal DeleteWord for the current language, ignoring case and
            // outer spaces, before anything is sent.
            if (!string.Equals(word.GetText().Trim(), AccountService.DeleteWord(L), StringComparison.OrdinalIgnoreCase))
            {
                AccountGtk.Say(msg, AccountGtk.A("del.badword"), false);
                return;
            }
            go.SetSensitive(false);
            AccountGtk.Say(msg, "", true);
            try
            {
                // Only an explicit false selects the code path; then the password is sent as null
                // and the trimmed code is sent. Otherwise the password is sent and the code is
                // null.
                var noPw = hasPw == false;
                await _svc.DeleteAccountAsync(noPw ? null : pw.GetText(), noPw ? code.GetText().Trim() : null, default);
                AccountGtk.Say(msg, AccountGtk.A("del.done"), true);
                // The success message stays 1.6 s before the host is asked to sign out. The button
                // stays disabled after success.
                await Task.Delay(1600);
                SignOutRequested?.Invoke();
            }
            catch (ApiException ex)
            {
                go.SetSensitive(true);
                AccountGtk.Say(msg, Strings.Get(L, AccountService.DeleteError(ex)), false);
            }
        };
        return AccountGtk.Section(AccountGtk.A("del.t"), b);
    }

    private Box Notifications()
    {
        var b = AccountGtk.VBox(12);
        // A GTK widget can have only one parent, so the reused subtitle and footer are removed
        // from the previous build's box before being appended to the new one.
        if (_ntSub.GetParent() is Box sp) sp.Remove(_ntSub);
        if (_ntFoot.GetParent() is Box fp) fp.Remove(_ntFoot);
        _ntGrid = AccountGtk.Grid(3, 14);
        b.Append(_ntSub);
        b.Append(_ntGrid);
        b.Append(_ntFoot);
        // The loader runs without being awaited; the grid stays empty until the reply arrives.
        LoadNotifAsync();
        return AccountGtk.Section(AccountGtk.A("nt.t"), b);
    }

    private async Task LoadNotifAsync()
    {
        try
        {
            _nt = await _svc.NotificationsAsync(default);
            DrawNotif();
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("notifications: " + ex.Message);
            // On failure the grid contents are replaced by the load-error text.
            _ntGrid.RemoveAll();
            _ntGrid.Append(AccountGtk.Sub(AccountGtk.A("nt.err_load")));
        }
    }

    private void DrawNotif()
    {
        var st = _nt;
        if (st is null) return;
        // The subtitle carries the credit cost, formatted by Credits for the current language.
        _ntSub.SetText(AccountGtk.A("nt.sub").Replace("{c}", AccountService.Credits(st.CreditCost, L)));
        _ntGrid.RemoveAll();
        // Cards are rebuilt in NotifChannels order, each from the same preferences object.
        foreach (var (ch, glyph, regular) in NotifChannels)
            _ntGrid.Append(NotifCard(st, ch, glyph, regular));
        AccountGtk.Clear(_ntFoot);
        // The out-of-credits warning comes first in the footer, then the note with MessageGapMin,
        // or 5 when absent, formatted with the invariant culture.
        if (st.CreditsOut) _ntFoot.Append(Note(AccountGtk.A("nt.credits_out"), true));
        _ntFoot.Append(Note(AccountGtk.A("").Replace("{m}",
            st.MessageGapMin.GetValueOrDefault(5).ToString(System.Globalization.CultureInfo.InvariantCulture)), false));
    }

    private static Label Note(string text, bool warn)
    {
        var l = AccountGtk.Text(text, "ory-acct-note", true);
        if (warn) l.AddCssClass("warn");
        return l;
    }

    /// <summary>Cartão de um canal: liga/desliga, para onde vai, e os eventos; os que vêm de
    /// conectores ficam num grupo próprio no fim.</summary>
    private Widget NotifCard(NotifPrefs st, string ch, string glyph, bool regular)
    {
        // A channel missing from the server reply is drawn as off, with no events switched on.
        var c = st.Channels != null && st.Channels.TryGetValue(ch, out var got) ? got : new NotifChannel(false, null);
        var s = AccountGtk.VBox(8);
        s.AddCssClass("ory-acct-card2");
        if (!c.On) s.AddCssClass("off");
        var head = AccountGtk.HBox(10);
        var ico = Ui.Fa(glyph, 14, regular);
        ico.AddCssClass("ory-acct-chanico");
        head.Append(ico);
        var title = Ui.Label(AccountGtk.A("nt." + ch), "ory-acct-chan");
        title.SetHexpand(true);
        head.Append(title);
        var sw = Switch.New();
        sw.SetActive(c.On);
        sw.AddCssClass("ory-sw");
        sw.SetValign(Align.Center);
        sw.SetTooltipText(AccountGtk.A("nt." + ch));
        // The handler returns true, which in GTK stops the default handler from committing the
        // switch state; the card is then redrawn from the server reply by PutNotif.
        sw.OnStateSet += (_, e) =>
        {
            PutNotif(new JsonObject { ["channel"] = ch, ["on"] = e.State });
            return true;
        };
        head.Append(sw);
        s.Append(head);

        // Destination line: e-mail shows the address or "-"; push shows the device count, or the
        // zero-devices text when there are none; other channels use a fixed text.
        var to = ch switch
        {
            "email" => AccountGtk.A("nt.to_email").Replace("{e}", st.Email ?? "-"),
            "push" => AccountGtk.A("nt.to_push") + " " + (st.PushDevices > 0
                ? AccountGtk.A("nt.dev_n").Replace("{n}", st.PushDevices.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : AccountGtk.A("nt.dev_0")),
            _ => AccountGtk.A(""),
        };
        s.Append(AccountGtk.Text(to, "ory-acct-small", true));

        if (ch == "sms")
        {
            // Declared before the call so the change callback can use the getter, which only
            // exists once PhoneField returns; it is assigned right after.
            Func<string>? phoneGet = null;
            // O número é salvo um pouco depois de parar de digitar.
            var (phoneBox, get, _) = AccountGtk.PhoneField(st.SmsPhone, AccountGtk.A(""), () =>
            {
                // Debounce: every change cancels the pending save and starts a new 1.3 s timer, so
                // only the number present 1.3 s after the last keystroke is sent.
                if (_phoneTimer != 0) GLib.Functions.SourceRemove(_phoneTimer);
                _phoneTimer = GLib.Functions.TimeoutAdd(0, 1300, () =>
                {
                    _phoneTimer = 0;
                    var phone = phoneGet?.Invoke() ?? "";
                    // Saved only when it differs from the number the server holds. keepPhone is
                    // true so a number rejected as invalid does not replace the text being typed.
                    if (phone != (_nt?.SmsPhone ?? ""))
                        PutNotif(new JsonObject { ["sms_phone"] = phone }, true);
                    return false;
                });
            }, AccountGtk.A("nt.ph"));
            phoneGet = get;
            s.Append(phoneBox);

            // Language code for the consent links: "br" for Lang.Br, otherwise the code from
            // Strings.Code.
            var lang = L == Lang.Br ? "br" : Strings.Code(L);
            // The translated texts are escaped before the link tags are inserted, because
            // SetMarkup parses Pango markup. The "{p}" and "{t}" placeholders survive escaping, so
            // they can be replaced afterwards.
            var links = GLib.Functions.MarkupEscapeText(AccountGtk.A("nc.see"), -1)
                .Replace("{p}", $"<a href=\"https://vendor.example/{lang}/privacy\">{GLib.Functions.MarkupEscapeText(AccountGtk.A("nc.p"), -1)}</a>")
                .Replace("{t}", $"<a href=\"https://vendor.example/{lang}/terms\">{GLib.Functions.MarkupEscapeText(AccountGtk.A("nc.t"), -1)}</a>");
            var consentText = Gtk.Label.New("");
            consentText.SetMarkup(GLib.Functions.MarkupEscapeText(AccountGtk.A("nc.c"), -1) + " " + links);
            consentText.SetWrap(true);
            consentText.SetWrapMode(Pango.WrapMode.WordChar);
            consentText.SetXalign(0);
            consentText.AddCssClass("ory-acct-small");
            var consent = CheckButton.New();
            consent.SetActive(st.SmsConsent);
            consent.SetValign(Align.Start);
            consent.SetTooltipText(AccountGtk.A("nc.c"));
            // The consent box saves its new state on every toggle, separate from the phone number.
            consent.OnToggled += (_, _) => PutNotif(new JsonObject { ["sms_consent"] = consent.GetActive() });
            var consentRow = AccountGtk.HBox(6);
            consentRow.Append(consent);
            consentText.SetHexpand(true);
            consentRow.Append(consentText);
            s.Append(consentRow);
        }

        // Channel events are split in two: those not from connectors first, in server order, then
        // the connector events under an upper-case group title. Events [a, b, c] with connector
        // list [b] give a, c, the title, then b.
        var events = st.Available != null && st.Available.TryGetValue(ch, out var avail) ? avail : new List<string>();
        var fc = st.FromConnectors ?? new List<string>();
        foreach (var ev in events.Where(x => !fc.Contains(x)))
            AddEvent(ev);
        var fromConn = events.Where(fc.Contains).ToList();
        if (fromConn.Count > 0)
        {
            s.Append(Ui.Label(AccountGtk.A("nt.from_conn").ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-acct-grp"));
            foreach (var ev in fromConn)
                AddEvent(ev);
        }

        if (ch == "sms")
        {
            // SMS warnings: one when SMS is not ready; otherwise one when the channel is on and no
            // phone is saved; and, separately, one when SmsUs is set.
            if (!st.SmsReady) s.Append(Note(AccountGtk.A(""), true));
            else if (c.On && string.IsNullOrEmpty(st.SmsPhone)) s.Append(Note(AccountGtk.A(""), true));
            if (st.SmsUs) s.Append(Note(AccountGtk.A(""), true));
        }
        return s;

        // One checkbox per event, checked from the channel's event map and disabled while the
        // channel is off. Each toggle sends channel, event and state.
        void AddEvent(string ev)
        {
            var on = c.Events != null && c.Events.TryGetValue(ev, out var v) && v;
            var cb = CheckButton.NewWithLabel(AccountService.EventLabel(st, ch, ev, L));
            cb.SetActive(on);
            cb.SetSensitive(c.On);
            if (cb.GetChild() is Gtk.Label l)
            {
                l.SetWrap(true);
                l.SetWrapMode(Pango.WrapMode.WordChar);
            }
            cb.OnToggled += (_, _) => PutNotif(new JsonObject { ["channel"] = ch, ["event"] = ev, ["on"] = cb.GetActive() });
            s.Append(cb);
        }
    }

    /// <summary>Grava uma mudança nas notificações e redesenha com o estado devolvido. Com
    /// keepPhone, um número inválido não apaga o que está sendo digitado.</summary>
    private async Task PutNotif(JsonObject change, bool keepPhone = false)
    {
        try
        {
            // The server returns the full preferences after the change, and they replace _nt.
            _nt = await _svc.SetNotificationAsync(change, default);
            // The redraw is queued as an idle callback at priority 200 and runs once; it rebuilds
            // every card from the new _nt.
            GLib.Functions.IdleAdd(200, () =>
            {
                DrawNotif();
                return false;
            });
            Toast(AccountGtk.A("nt.saved"));
        }
        catch (ApiException ex)
        {
            Toast(Strings.Get(L, AccountService.NotifError(ex)));
            // On failure the cards are redrawn from the unchanged _nt, which sets the switch or
            // checkbox back. The one exception is a "bad_phone" error on a phone save, where no
            // redraw happens so the typed digits stay.
            if (!keepPhone || ex.Detail != "bad_phone")
            {
                GLib.Functions.IdleAdd(200, () =>
                {
                    DrawNotif();
                    return false;
                });
            }
        }
    }

    /// <summary>Dados de faturamento: pessoa física ou empresa, documento fiscal conforme o
    /// país, endereço.</summary>
    private Box Billing()
    {
        var profile = _me?.Profile;
        // Type defaults to "individual"; any type other than "company" selects the individual
        // chip.
        var type = profile?.BillingType ?? "individual";
        var country = profile?.Country ?? "";
        var b = AccountGtk.VBox(12);
        var kinds = AccountGtk.HBox(10);
        kinds.SetHomogeneous(true);
        var ind = AccountGtk.Chip(AccountGtk.A("m.individual"), type != "company");
        var com = AccountGtk.Chip(AccountGtk.A("m.company"), type == "company");
        kinds.Append(ind);
        kinds.Append(com);
        b.Append(kinds);
        var company = AccountGtk.Input(profile?.CompanyName, AccountGtk.A("m.companyname"), 120, "-");
        var companyField = AccountGtk.Field(AccountGtk.A("m.companyname"), company);
        companyField.SetVisible(type == "company");
        b.Append(companyField);
        ind.OnClicked += (_, _) => SetType("individual");
        com.OnClicked += (_, _) => SetType("company");

        // The tax-id label depends on the country, and only a two-letter code is passed; any other
        // stored value gives the label for "".
        var taxLabel = Ui.Label(AccountService.TaxIdName(country.Length == 2 ? country : "", L), "ory-acct-label");
        // The input's label text is taken from the tax label at build time; after a country is
        // picked only the tooltip follows the new label.
        var tax = AccountGtk.Input(profile?.TaxId, taxLabel.GetText(), 40, "-");
        var taxBox = AccountGtk.VBox(0);
        taxBox.Append(taxLabel);
        taxBox.Append(tax);
        b.Append(taxBox);
        var address = AccountGtk.Input(profile?.Address, AccountGtk.A("m.address"), 160, "-");
        b.Append(AccountGtk.Field(AccountGtk.A("m.address"), address));
        var city = AccountGtk.Input(profile?.City, AccountGtk.A("m.city"), 80, "-");
        var postal = AccountGtk.Input(profile?.Postal, AccountGtk.A("m.postal"), 20, "-");
        b.Append(AccountGtk.Two(AccountGtk.Field(AccountGtk.A("m.city"), city), AccountGtk.Field(AccountGtk.A("m.postal"), postal)));
        // Picking a country updates the local country used by save and the tax-id label; nothing
        // is sent until save.
        b.Append(AccountGtk.Field(AccountGtk.A("m.country"), AccountGtk.CountryPicker(country, AccountGtk.A("m.country"), picked =>
        {
            country = picked.Code;
            taxLabel.SetText(AccountService.TaxIdName(picked.Code, L));
            tax.SetTooltipText(taxLabel.GetText());
        }, false)));
        var save = AccountGtk.Primary(AccountGtk.A("m.savebill"), false);
        var saved = AccountGtk.Msg();
        save.OnClicked += async (_, _) =>
        {
            try
            {
                // Every field is trimmed and sent in one request, together with the type and
                // country as they are at the moment of the click.
                await _svc.SaveBillingAsync(new BillingDetails(country, type, company.GetText().Trim(), tax.GetText().Trim(),
                    address.GetText().Trim(), city.GetText().Trim(), postal.GetText().Trim()), default);
                AccountGtk.Flash(saved, AccountGtk.A("m.saved"), true, 2500);
            }
            catch (ApiException ex)
            {
                Console.Error.WriteLine("billing details: " + ex.Message);
                AccountGtk.Say(saved, "✗", false);
            }
        };
        b.Append(save);
        b.Append(saved);
        return AccountGtk.Section(AccountGtk.A("m.billing"), b);

        // Switches the type for the next save, repaints both chips and shows the company name
        // field only for "company".
        void SetType(string t)
        {
            type = t;
            AccountGtk.Paint(ind, t != "company");
            AccountGtk.Paint(com, t == "company");
            companyField.SetVisible(t == "company");
        }
    }

    private Box FormatsSection()
    {
        _fm = AccountGtk.VBox(12);
        _fmSaved = AccountGtk.Msg();
        var b = AccountGtk.VBox(12);
        b.Append(AccountGtk.Sub(AccountGtk.A("fm.sub")));
        b.Append(_fm);
        b.Append(_fmSaved);
        LoadFormatsAsync();
        return AccountGtk.Section(AccountGtk.A("fm.t"), b);
    }

    private async Task LoadFormatsAsync()
    {
        try
        {
            _formats = await _svc.FormatsAsync(default);
            // Applies the loaded formats to the app as soon as they arrive.
            RegionalFormats.Apply(_formats);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("formats: " + ex.Message);
        }
        // Sem preferências do servidor: tudo automático.
        _formats = _formats is { Prefs: not null }
            ? _formats
            : new Formats(new Dictionary<string, string> { ["date"] = "auto", ["temp"] = "auto", ["units"] = "auto" },
                _formats?.Auto, null);
        DrawFormats();
    }

    /// <summary>
    /// Redraws one chip group per row of FormatRows. A row missing from the preferences counts as
    /// "auto".
    /// </summary>
    private void DrawFormats()
    {
        AccountGtk.Clear(_fm);
        var prefs = _formats?.Prefs;
        if (prefs == null) return;
        foreach (var (row, prefKey, values) in AccountService.FormatRows)
        {
            var title = AccountGtk.A("fm." + row);
            var group = AccountGtk.VBox(6);
            group.Append(Ui.Label(title, "ory-acct-strong"));
            var chips = AccountGtk.HBox(8);
            chips.SetHomogeneous(true);
            var current = prefs.TryGetValue(row, out var cv) ? cv : "auto";
            foreach (var value in values)
            {
                var label = AccountService.FormatLabel(row, value, _formats, L);
                var chip = AccountGtk.Chip(label, value == current);
                chip.SetTooltipText(title + ": " + label);
                chip.OnClicked += async (_, _) =>
                {
                    // Change is applied first and the chips redrawn before the request. On failure
                    // the old value is restored and drawn again: switching "temp" from "auto" to
                    // value v sets v at once and puts back "auto" if the save fails.
                    var old = prefs.TryGetValue(row, out var was) ? was : "auto";
                    if (old == value) return;
                    prefs[row] = value;
                    DrawFormats();
                    try
                    {
                        await _svc.SetFormatAsync(prefKey, value, default);
                        // Prefs is the same dictionary held in _formats, so Apply sees the new
                        // choice.
                        RegionalFormats.Apply(_formats);
                        AccountGtk.Flash(_fmSaved, AccountGtk.A("m.saved"), true, 2200);
                    }
                    catch (ApiException ex)
                    {
                        Console.Error.WriteLine("formats: " + ex.Message);
                        prefs[row] = old;
                        DrawFormats();
                        AccountGtk.Say(_fmSaved, AccountGtk.A("fm.fail"), false);
                    }
                };
                chips.Append(chip);
            }
            group.Append(chips);
            _fm.Append(group);
        }
    }

    // Equipe
    private static string Tm(string key) => AccountGtk.A("team." + key);

    private Box TeamSection()
    {
        _teamBox = AccountGtk.VBox(10);
        _teamMsg = AccountGtk.Msg();
        _teamCard = AccountGtk.Section(Tm("t"), _teamBox);
        // Hidden until DrawTeam finds a team in the server reply.
        _teamCard.SetVisible(false);
        TeamLoadAsync();
        return _teamCard;
    }

    private async Task TeamLoadAsync()
    {
        // A failed read is only logged, so the section stays hidden.
        try { _team = await _svc.TeamAsync(L); DrawTeam(); }
        catch (ApiException ex) { Console.Error.WriteLine("team: " + ex.Message); }
    }

    /// <summary>Chama um passo do time e, com o estado dele, redesenha. O servidor devolve
    /// o estado novo a cada ação; aqui só se mostra o que ele julgar.</summary>
    private async Task TeamDo(Func<Task<TeamState>> call)
    {
        // Action errors show as the team message; the drawing stays as it was.
        try { _team = await call(); DrawTeam(); }
        catch (ApiException ex) { AccountGtk.Say(_teamMsg, AccountService.ErrorText(ex), false); }
    }

    /// <summary>Ícone de ação de linha (cinza, sóbrio): olho, mudar papel, remover.</summary>
    private static Button IconAction(string glyph, string name, bool regular = false)
    {
        var b = Button.New();
        b.SetChild(Ui.Fa(glyph, 12, regular));
        b.AddCssClass("ory-acct-ghost");
        b.SetTooltipText(name);
        b.SetValign(Align.Center);
        return b;
    }

    /// <summary>
    /// Rebuilds the whole team section from _team. Nothing happens until the card exists and state
    /// has arrived, and with no team the card is hidden.
    /// </summary>
    private void DrawTeam()
    {
        if (_teamCard is null || _team is null) return;
        if (_teamMsg.GetParent() is Box mp) mp.Remove(_teamMsg);
        AccountGtk.Clear(_teamBox);
        var tm = _team.Team;
        if (tm is null)                              // sem equipe: seção fora
        {
            _teamCard.SetVisible(false);
            return;
        }
        _teamCard.SetVisible(true);
        var me = _team.Me;
        var role = me?.Role ?? "";
        // Owners and admins both manage: they see titles as editable fields, the overview buttons,
        // the report, pending invites and the invite form.
        var mg = role is "owner" or "admin";

        // Plano e lugares.
        var head = AccountGtk.HBox(10);
        var nm = Ui.Label(string.IsNullOrEmpty(tm.Name) ? "-" : tm.Name, "ory-acct-chan");
        nm.SetHexpand(true);
        head.Append(nm);
        head.Append(AccountGtk.Tag(tm.PlanName ?? ""));
        _teamBox.Append(head);
        _teamBox.Append(Ui.Label(Tm("seats").Replace("{u}", 
                              tm.Used.ToString(System.Globalization.CultureInfo.InvariantCulture)).Replace("{s}", 
                              tm.Seats.ToString(System.Globalization.CultureInfo.InvariantCulture))
            , "ory-acct-small"));
        // Seat use as a capped percentage: 3 used of 5 seats gives 60; 7 of 5 gives 140, capped to
        // 100; 0 seats divide by 1 instead of 0.
        _teamBox.Append(AccountGtk.Bar(Math.Min(100, Math.Round(100.0 * tm.Used / Math.Max(1, tm.Seats)))));

        // The currency follows the language through TeamCurrency; "brl" prices get "R$ " and any
        // other currency "€".
        var cur = AccountService.TeamCurrency(L);
        var sym = cur == "brl" ? "R$ " : "€";
        if (tm.Paid)
        {
            // A paid team with no pool data is drawn as 0 of 0, which the Math.Max(1L, …) guard
            // turns into a 0% bar.
            var pool = tm.Pool ?? new TeamPool(0, 0);
            var paid = Ui.Label(Tm("pon").Replace("{p}", tm.PlanName ?? ""), "ory-acct-strong");
            paid.SetMarginTop(8);
            _teamBox.Append(paid);
            _teamBox.Append(Ui.Label(Tm("pool").Replace("{u}",  Num(pool.Used, L)).Replace("{l}",  Num(pool.Limit, L)), "ory-acct-small"));
            _teamBox.Append(AccountGtk.Bar(Math.Min(100, Math.Round(100.0 * pool.Used / Math.Max(1L, pool.Limit)))));
        }
        else if (role == "owner")
        {
            _teamBox.Append(AccountGtk.Sub(Tm("poff")));
            // Cupom: texto livre; quem valida é o servidor.
            var coupon = AccountGtk.Input("", Tm("coupon"), 40, Tm("coupon"));
            coupon.SetHalign(Align.Start);
            coupon.SetSizeRequest(260, -1);
            // Offered plans are the non-custom ones with a price in this currency whose monthly
            // amount is above zero.
            foreach (var p in (_team.Plans ?? new()).Where(p =>
                         !p.Custom && p.Prices is { } pr && pr.TryGetValue(cur, out var price)
                         && price is { Monthly: > 0d }))
            {
                var box = AccountGtk.VBox();
                box.Append(Ui.Label(p.Name ?? p.Id, "ory-acct-strong"));
                box.Append(Ui.Label(
                    $"{p.Agents} {Tm("ia")} · {Num(p.Interactions, L)} {Tm("inter")} · " +
                    $"{sym}{Num((long)p.Prices![cur].Monthly.GetValueOrDefault(), L)}{Tm("mo")}", "ory-acct-small"));
                var pay = AccountGtk.Ghost(Tm("pay"), chip: true);
                var planId = p.Id;
                pay.OnClicked += async (_, _) =>
                {
                    pay.SetSensitive(false);
                    try
                    {
                        // The coupon text is sent as typed; an empty URL opens nothing and leaves
                        // only the button re-enabled.
                        var url = await _svc.TeamCheckoutAsync(planId, cur, coupon.GetText());
                        if (!string.IsNullOrEmpty(url))
                        {
                            AccountGtk.OpenUri(pay, new Uri(url));
                            // Quem confirma o pagamento é o servidor: acompanha até a equipe
                            // constar como paga.
                            AccountGtk.WatchAsync(async () =>
                            {
                                var fresh = await _svc.TeamAsync(L);
                                if (fresh.Team?.Paid != true) return false;
                                _team = fresh;
                                DrawTeam();
                                AccountGtk.Say(_teamMsg, Tm("paid"), true);
                                return true;
                            }, 60, 5);
                        }
                    }
                    catch (ApiException ex) { AccountGtk.Say(_teamMsg, string.IsNullOrEmpty(ex.Detail) ? "Error" : ex.Detail, false); }
                    pay.SetSensitive(true);
                };
                _teamBox.Append(AccountGtk.ListRow(null, box, pay, border: true));
            }
            _teamBox.Append(coupon);
            var ent = Button.NewWithLabel(Tm("ent"));
            ent.AddCssClass("ory-acct-link");
            ent.SetHalign(Align.Start);
            ent.OnClicked += (_, _) => AccountGtk.OpenUri(ent, new Uri("mailto:hi@vendor.example?subject=TELRONEX%20Teams%20Enterprise"));
            _teamBox.Append(ent);
        }
        else _teamBox.Append(AccountGtk.Sub(Tm("pmem")));

        // The overview slot is created on every redraw but appended only for managers, whose
        // member rows are the only ones with the overview button.
        var overview = AccountGtk.VBox();
        foreach (var m in _team.Members ?? new())
            _teamBox.Append(MemberRow(m));

        if (mg)
        {
            _teamBox.Append(overview);                  // o olho de cada membro abre o resumo aqui
            _teamBox.Append(AccountGtk.SectionTitle(Tm("rep")));
            var holder = AccountGtk.VBox(4);
            holder.Append(AccountGtk.Sub("…"));
            _teamBox.Append(holder);
            ReportAsync(holder);
            // Pending invites: invites without an e-mail are labelled as links, each row can copy
            // its link, and revoke sends the request and redraws from the returned state.
            var pend = _team.Invites ?? new();
            if (pend.Count > 0)
            {
                _teamBox.Append(AccountGtk.SectionTitle(Tm("pending")));
                foreach (var inv in pend)
                {
                    var info = AccountGtk.VBox();
                    info.Append(Ui.Label(string.IsNullOrEmpty(inv.Email) ? Tm("link") : inv.Email, "ory-acct-strong"));
                    info.Append(Ui.Label(inv.Title ?? "", "ory-acct-small"));
                    var act = AccountGtk.HBox(6);
                    var cp = AccountGtk.Ghost(Tm("copy"));
                    var link = inv.Link ?? "";
                    cp.OnClicked += (_, _) => { AccountGtk.Copy(cp, link); cp.SetLabel(Tm("copied")); };
                    act.Append(cp);
                    var rk = IconAction("\uF00D", Tm("revoke"));
                    var idt = inv.IdText;
                    rk.OnClicked += async (_, _) => await TeamDo(
                        () => _svc.TeamPostAsync("/invite/" + idt + "/revoke", new JsonObject(), L));
                    act.Append(rk);
                    _teamBox.Append(AccountGtk.ListRow(AccountGtk.RoundIcon("\uF0E0", false, true), info, act, border: true));
                }
            }
            _teamBox.Append(AccountGtk.SectionTitle(Tm("invite")));
            var mail = AccountGtk.Input("", Tm("email"), 0, Tm("email"));
            mail.SetInputPurpose(InputPurpose.Email);
            var iitle = AccountGtk.Input("", Tm("title"), 60, Tm("title"));
            _teamBox.Append(AccountGtk.Two(mail, iitle));
            var send = AccountGtk.Primary(Tm("send"), false);
            send.SetHalign(Align.Start);
            var linkRow = AccountGtk.HBox(8);
            linkRow.SetVisible(false);
            var linkBox = AccountGtk.Input("", Tm("link"), 0, null);
            linkBox.SetEditable(false);
            linkBox.SetHexpand(true);
            linkRow.Append(linkBox);
            var linkCopy = AccountGtk.Ghost(Tm("copy"));
            linkCopy.OnClicked += (_, _) => { AccountGtk.Copy(linkCopy, linkBox.GetText()); linkCopy.SetLabel(Tm("copied")); };
            linkRow.Append(linkCopy);
            // Sends an invite by e-mail and title. The message says "sent" when the server
            // e-mailed it and "made" otherwise.
            send.OnClicked += async (_, _) =>
            {
                send.SetSensitive(false);
                try
                {
                    var r = await _svc.TeamInviteAsync(mail.GetText().Trim(), iitle.GetText(), L);
                    if (r.State is not null) _team = r.State;
                    var link = r.Link ?? "";
                    // DrawTeam runs before the link is shown because it rebuilds the invite row
                    // and reassigns _inviteLink; showing the link first would put it into the row
                    // that was just discarded.
                    DrawTeam();
                    AccountGtk.Say(_teamMsg, Tm(r.Emailed ? "sent" : "made"), true);
                    _inviteLink?.Invoke(link);
                }
                catch (ApiException ex) { AccountGtk.Say(_teamMsg, AccountService.ErrorText(ex), false); }
                send.SetSensitive(true);
            };
            // Reassigned on each drawing so the link goes into this drawing's own read-only box.
            _inviteLink = l => { linkRow.SetVisible(true); linkBox.SetText(l); };
            _teamBox.Append(send);
            _teamBox.Append(linkRow);
        }

        // Everyone except the owner can leave; leaving redraws from the returned state.
        if (role != "owner")
        {
            var leave = AccountGtk.Ghost(Tm("leave"));
            leave.SetHalign(Align.Start);
            leave.OnClicked += async (_, _) =>
            {
                if (!await AccountGtk.ConfirmAsync(leave, Tm("leaveq"), destructive: true)) return;
                await TeamDo(() => _svc.TeamPostAsync("/leave", new JsonObject(), L));
            };
            _teamBox.Append(leave);
        }
        // The shared message label goes last in the section.
        _teamBox.Append(_teamMsg);

        /// Na lista só papel e título; a visão completa de cada um é aberta com o olho.
        /// Trocar papel e remover ficam aqui com ícone.
        Widget MemberRow(TeamMember m)
        {
            var isMe = me is not null && m.Id == me.Id;
            // Initial from the trimmed name in upper case, or "?" for an empty or blank name.
            var ini = Gtk.Label.New(string.IsNullOrWhiteSpace(m.Name) ? "?" : m.Name.Trim()[..1].ToUpperInvariant());
            ini.AddCssClass("ory-acct-ico");
            var info = AccountGtk.VBox();
            info.Append(Ui.Label(m.Name + (isMe ? " (" + Tm("you") + ")" : ""), "ory-acct-strong"));
            var sub = Ui.Label($"{m.Email} · {Tm("ai")}: {m.AiName}", "ory-acct-small");
            sub.SetEllipsize(EllipsizeMode.End);
            info.Append(sub);
            var line = AccountGtk.HBox(6);
            if (mg)
            {
                // O título aparece na lista e é editado aqui mesmo; salva após uma pausa.
                var t = AccountGtk.Input(m.Title, Tm("title").Split(" (")[0], 60, Tm("title").Split(" (")[0]);
                t.SetWidthChars(14);
                uint timer = 0;
                var uid = m.Id;
                t.OnChanged += (_, _) =>
                {
                    if (timer != 0) GLib.Functions.SourceRemove(timer);
                    timer = GLib.Functions.TimeoutAdd(0, 900, () =>
                    {
                        timer = 0;
                        SaveTitleAsync();
                        return false;
                    });
                };
                line.Append(t);

                async Task SaveTitleAsync()
                {
                    try
                    {
                        await _svc.TeamPostAsync("/members/" + uid,
                            new JsonObject { ["title"] = t.GetText() }, L);
                        AccountGtk.Say(_teamMsg, Tm("save"), true);
                    }
                    catch (ApiException ex)
                    {
                        AccountGtk.Say(_teamMsg, AccountService.ErrorText(ex), false);
                    }
                }
            }
            else if (!string.IsNullOrEmpty(m.Title))
            {
                line.Append(AccountGtk.Tag(m.Title));
            }
            // Known roles get their translated tag; any other role is shown as the raw text.
            line.Append(AccountGtk.Tag(m.Role is "owner" or "admin" or "member" ? Tm(m.Role!) : m.Role ?? ""));
            var id = m.Id;
            // Managers get the overview button on every member but themselves.
            if (mg && !isMe)
            {
                var open = IconAction("\uF06E", Tm("ov"), regular: true);
                open.OnClicked += async (_, _) => await OverviewAsync(overview, id);
                line.Append(open);
            }
            // Trocar o papel dos outros é só do dono.
            if (role == "owner" && m.Role != "owner")
            {
                // The role flips between admin and member: an admin becomes member, and any other
                // role becomes admin.
                var other = m.Role == "admin" ? "member" : "admin";
                var swap = IconAction("\uF505", Tm(m.Role == "admin" ? "mk_member" : "mk_admin"));
                swap.OnClicked += async (_, _) => await TeamDo(
                    () => _svc.TeamPostAsync("/members/" + id, new JsonObject { ["role"] = other }, L));
                line.Append(swap);
            }
            // Ninguém remove o dono nem a si mesmo; admin não remove outro admin.
            if (mg && m.Role != "owner" && !isMe && !(role == "admin" && m.Role == "admin"))
            {
                var rm = IconAction("\uF503", Tm("remove"));
                string name = m.Name ?? "";
                rm.OnClicked += async (_, _) =>
                {
                    if (!await AccountGtk.ConfirmAsync(rm, Tm("rmq").Replace("{n}", name), destructive: true)) return;
                    await TeamDo(() => _svc.TeamPostAsync("/members/" + id + "/remove", new JsonObject(), L));
                };
                line.Append(rm);
            }
            return AccountGtk.ListRow(ini, info, line, border: true);
        }
    }

    /// <summary>Relatório de interações por membro e canal.</summary>
    private async Task ReportAsync(Box box)
    {
        try
        {
            var r = await _svc.TeamReportAsync(L);
            AccountGtk.Clear(box);
            foreach (var row in r.Members ?? new())
            {
                var one = AccountGtk.VBox();
                one.Append(Ui.Label(row.Name ?? "", "ory-acct-strong"));
                // Each channel entry is read as a pair: entries with fewer than two items are
                // skipped, the first item is the channel key and the second the count, which
                // counts as 0 when it is not a JSON number. ["web", 12] shows the label for "web"
                // followed by 12.
                var bits = (row.Channels ?? new()).Where(c => c.Count >= 2)
                    .Select(c => r.Label(c[0].ToString()) + " "
                        + Num(c[1].ValueKind == System.Text.Json.JsonValueKind.Number ? c[1].GetInt64() : 0, L));
                one.Append(AccountGtk.Text(string.Join(" · ", bits), "ory-acct-small", true));
                box.Append(AccountGtk.ListRow(null, one,
                    Ui.Label(Num(row.Total, L) + " " + Tm("inter"), "ory-acct-strong"), border: true));
            }
            var tot = Ui.Label($"{Tm("tot")}: {Num(r.Total, L)} {Tm("inter")}", "ory-acct-strong");
            tot.SetXalign(1);
            box.Append(tot);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("team report: " + ex.Message);
            AccountGtk.Clear(box);
        }
    }
}
