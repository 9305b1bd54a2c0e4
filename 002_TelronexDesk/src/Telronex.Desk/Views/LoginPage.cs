/*
 * Builds the sign-in screen as six modes, and every change of mode or message rebuilds the card
 * from scratch through View. Each form copies its entries into _email and _password, then gives
 * its async step to Primary. RunAsync marks the page busy, clears the message, awaits the step and
 * redraws, so a step only sets _mode and _msg and lets that redraw show them. Every successful
 * path ends in Done, which raises SignedIn with the token. Social buttons skip RunAsync: PairAsync
 * starts a browser pairing and keeps a single shared poll running while more codes are started.
 */
using Gtk;
using Telronex.Core.Auth;

namespace Telronex.Desk.Views;

/// <summary>
/// Sign-in: e-mail and password (with the e-mailed code an account may ask for), social sign-in by pairing a
/// code in the browser, sign-up with the e-mailed code, and forgot/reset password by code — through the core's
/// AuthService and SignUpService. A card on the left, the assistant beside it on a wide window.
/// </summary>
internal sealed class LoginPage
{
    /// <summary>
    /// The lookup runs on every call, so each redraw by View uses whatever TelronexApp.Lang is at
    /// that moment.
    /// </summary>
    private static string T(string key) => Telronex.Core.I18n.Strings.Get(TelronexApp.Lang, key);

    /// <summary>
    /// The mode picks the title, subtitle and form that View draws; only SignIn and SignUp also get
    /// the social buttons.
    /// </summary>
    enum Mode { SignIn, EmailCode, SignUp, Verify, Forgot, Reset }

    /// <summary>The token the server handed out, once signed in.</summary>
    public event Action<string>? SignedIn;

    private readonly Box _root = Box.New(Orientation.Horizontal, 0);
    private readonly Box _card = Box.New(Orientation.Vertical, 12);
    private readonly Box _side = Box.New(Orientation.Vertical, 14);
    public Widget Widget => _root;

    /// <summary>On a narrow window the assistant's side goes and the card has the width.</summary>
    public Adw.Breakpoint Breakpoint { get; }

    /// <summary>
    /// The first redraw happens in the constructor, so the page always opens on the e-mail and
    /// password form.
    /// </summary>
    private Mode _mode = Mode.SignIn;
    private bool _busy;
    /// <summary>
    /// These outlive the widgets that each redraw replaces: _email pre-fills the next form and
    /// fills the {email} subtitles, and _password is reused by LoginAsync after a code or a
    /// verified sign-up.
    /// </summary>
    private string _email = "", _password = "";
    private string _msg = "";
    private bool _msgOk;
    /// <summary>
    /// Set only while a social poll is awaited; PairAsync uses it to start at most one poll at a
    /// time.
    /// </summary>
    private CancellationTokenSource? _pair;

    public LoginPage()
    {
        _root.AddCssClass("ory-page");
        _root.SetVexpand(true);
        _root.SetHexpand(true);

        // The clamp holds the card to 420 px and centres it vertically, and the scroller around it
        // lets a tall form scroll vertically on a short window.
        var column = Adw.Clamp.New();
        column.SetMaximumSize(420);
        column.SetChild(_card);
        column.SetValign(Align.Center);
        Ui.Margins(_card, 28, 28, 28, 28);
        _card.AddCssClass("ory-login-card");
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetChild(column);
        scroll.SetHexpand(true);
        scroll.SetVexpand(true);
        _root.Append(scroll);

        _side.AddCssClass("ory-demo-side");
        _side.SetSizeRequest(420, -1);
        _side.SetValign(Align.Fill);
        var demo = Box.New(Orientation.Vertical, 12);
        demo.AddCssClass("ory-demo");
        demo.SetValign(Align.Center);
        demo.SetVexpand(true);
        Ui.Margins(demo, 28, 28, 28, 28);
        var ring = Box.New(Orientation.Vertical, 0);
        ring.AddCssClass("ory-ring");
        ring.SetHalign(Align.Center);
        ring.Append(Ui.Avatar(96));
        demo.Append(ring);
        var tagline = Ui.Label(T("app.tagline"), "ory-h1", true);
        tagline.SetJustify(Justification.Center);
        tagline.SetXalign(0.5f);
        demo.Append(tagline);
        _side.Append(demo);
        _root.Append(_side);

        // At a window width of 860 px or less the setter hides the side, so an 800 px window shows
        // only the card; the breakpoint acts only once it is added to an Adw window or breakpoint
        // bin.
        Breakpoint = Adw.Breakpoint.New(Adw.BreakpointCondition.NewLength(
            Adw.BreakpointConditionLengthType.MaxWidth, 860, Adw.LengthUnit.Px));
        Breakpoint.AddSetter(_side, "visible", new GObject.Value(false));

        View();
    }

    /// <summary>Signed in: a pairing still polling is dropped, and the token goes to the window.</summary>
    private void Done(string token)
    {
        // Stops a pending social poll first; its OperationCanceledException is swallowed in
        // PairAsync.
        _pair?.Cancel();
        SignedIn?.Invoke(token);
    }

    /// <summary>
    /// Redraws at once, for links that run outside RunAsync; async steps set _mode directly and
    /// leave the redraw to RunAsync's finally block.
    /// </summary>
    private void Go(Mode mode, string msg = "", bool ok = false)
    {
        _mode = mode;
        _msg = msg;
        _msgOk = ok;
        View();
    }

    /// <summary>
    /// Keeps the mode and redraws; PairAsync relies on this because it does not run through
    /// RunAsync.
    /// </summary>
    private void Say(string msg, bool ok = false)
    {
        _msg = msg;
        _msgOk = ok;
        View();
    }

    /// <summary>A failed sign-up call: its i18n key, or the server's own reason.</summary>
    private static string Problem(SignUpResult r) =>
        string.IsNullOrEmpty(r.ErrorKey) ? r.Detail ?? T("su.err_generic") : T(r.ErrorKey);

    private void View()
    {
        // Reads the first child again after each removal until the card is empty. Because every
        // redraw builds new entries, text typed into a form is lost unless it was copied into
        // _email first, which is why the links save the e-mail before calling Go.
        for (var c = _card.GetFirstChild(); c != null; c = _card.GetFirstChild()) _card.Remove(c);

        var logo = Ui.Logo(141, 52);
        logo.SetHalign(Align.Center);
        logo.SetMarginBottom(8);
        _card.Append(logo);

        var (title, sub) = _mode switch
        {
            Mode.SignIn => (T("login.title"), T("login.sub")),
            Mode.EmailCode => (T("login.code_title"), T("login.code_sub")),
            Mode.SignUp => (T("su.title"), T("su.sub")),
            Mode.Verify => (T("su.code_title"), T("su.code_sub").Replace("{email}", _email)),
            Mode.Forgot => (T("su.forgot_title"), T("su.forgot_sub")),
            _ => (T("su.reset_title"), T("su.reset_sub").Replace("{email}", _email)),
        };
        var h = Ui.Label(title, "ory-title", true);
        h.SetXalign(0.5f);
        h.SetJustify(Justification.Center);
        _card.Append(h);
        var s = Ui.Label(sub, "ory-sub", true);
        s.SetXalign(0.5f);
        s.SetJustify(Justification.Center);
        s.SetMarginBottom(8);
        _card.Append(s);

        if (_mode is Mode.SignIn or Mode.SignUp)
        {
            // One button for each Provider value, each labelled from a login.with_ key.
            foreach (var p in Enum.GetValues<Provider>()) _card.Append(Social(p));
            var or = Box.New(Orientation.Horizontal, 10);
            or.Append(Ui.Line());
            or.Append(Ui.Label(T("login.or"), "ory-muted"));
            or.Append(Ui.Line());
            or.SetMarginTop(4);
            or.SetMarginBottom(4);
            _card.Append(or);
        }

        switch (_mode)
        {
            case Mode.SignIn: SignInForm(); break;
            case Mode.EmailCode: EmailCodeForm(); break;
            case Mode.SignUp: SignUpForm(); break;
            case Mode.Verify: VerifyForm(); break;
            case Mode.Forgot: ForgotForm(); break;
            case Mode.Reset: ResetForm(); break;
        }

        // The label is always appended but hidden while empty; _msgOk picks the success or the
        // error style.
        var msg = Ui.Label(_msg, _msgOk ? "ory-ok-text" : "ory-error", true);
        msg.SetXalign(0.5f);
        msg.SetJustify(Justification.Center);
        msg.SetVisible(_msg.Length > 0);
        _card.Append(msg);
    }

    private Entry Field(string placeholder, string text)
    {
        var e = Entry.New();
        e.AddCssClass("ory-field");
        e.SetPlaceholderText(placeholder);
        e.SetText(text);
        return e;
    }

    private PasswordEntry Secret(string placeholder)
    {
        var e = PasswordEntry.New();
        e.AddCssClass("ory-field");
        e.SetShowPeekIcon(true);
        e.SetProperty("placeholder-text", new GObject.Value(placeholder));
        return e;
    }

    /// <summary>
    /// The button's sensitivity is fixed when it is built; it follows _busy only because RunAsync
    /// redraws whenever _busy changes.
    /// </summary>
    private Button Primary(string label, Func<Task> run)
    {
        var b = Button.NewWithLabel(label);
        b.AddCssClass("ory-primary");
        b.SetSensitive(!_busy);
        b.SetMarginTop(4);
        b.OnClicked += async (_, _) => await RunAsync(run);
        return b;
    }

    private Button Link(string label, Action run, bool muted = false)
    {
        var b = Button.NewWithLabel(label);
        b.AddCssClass("flat");
        b.AddCssClass(muted ? "ory-link-muted" : "ory-link");
        b.SetHalign(Align.Center);
        // Links do not go through RunAsync, so a click while a call is running is simply ignored.
        b.OnClicked += (_, _) => { if (!_busy) run(); };
        return b;
    }

    /// <summary>One call at a time, with the button greyed while it runs.</summary>
    private async Task RunAsync(Func<Task> run)
    {
        // A second click while a call is awaited returns here without starting another call.
        if (_busy) return;
        _busy = true;
        _msg = "";
        // The redraw with _busy set greys every primary and social button for the length of the
        // call.
        View();
        try { await run(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or Telronex.Core.Api.ApiException)
        {
            // Only network and API failures become the generic network message; any other
            // exception is not caught here.
            Console.Error.WriteLine("login: " + e.Message);
            _msg = T("su.net_err");
            _msgOk = false;
        }
        finally
        {
            // Clearing the flag and redrawing here is also what shows the _mode and _msg set by
            // the step.
            _busy = false;
            View();
        }
    }

    private void SignInForm()
    {
        var email = Field(T("login.email"), _email);
        var pw = Secret(T("login.password"));
        _card.Append(email);
        _card.Append(pw);
        var forgot = Link(T("login.forgot"), () => { _email = email.GetText().Trim(); Go(Mode.Forgot); }, true);
        forgot.SetHalign(Align.End);
        _card.Append(forgot);
        var go = Primary(T("login.submit"), async () =>
        {
            _email = email.GetText().Trim();
            _password = pw.GetText();
            // When a field is empty, no server call is made; the message is shown by RunAsync's
            // final redraw.
            if (_email.Length == 0 || _password.Length == 0) { _msg = T("su.fill_all"); return; }
            await LoginAsync(null);
        });
        // Enter in the e-mail field moves to the password, and Enter in the password presses the
        // button.
        pw.OnActivate += (_, _) => go.Activate();
        email.OnActivate += (_, _) => pw.GrabFocus();
        _card.Append(go);
        _card.Append(Link(T("login.no_account"), () => { _email = email.GetText().Trim(); Go(Mode.SignUp); }));
    }

    private async Task LoginAsync(string? code)
    {
        // The code is null on the first attempt and holds the e-mailed code on a retry from
        // EmailCodeForm. With NeedsEmailCode the page moves to EmailCode, with no message the
        // first time and with the invalid-code message after a code. With BadCredentials after a
        // code, the message also names the code.
        var r = await Services.Auth.LoginAsync(_email, _password, code);
        switch (r.Status)
        {
            case LoginStatus.Ok:
                // The Ok status is read as always carrying a token.
                Done(r.Token!);
                break;
            case LoginStatus.NeedsEmailCode:
                _mode = Mode.EmailCode;
                _msg = code == null ? "" : T("su.code_invalid");
                break;
            case LoginStatus.BadCredentials:
                _msg = code == null ? T("login.bad") : T("su.code_invalid");
                break;
            case LoginStatus.Network:
                _msg = T("su.net_err");
                break;
            default:
                _msg = string.IsNullOrEmpty(r.Detail) ? T("su.err_generic") : r.Detail;
                break;
        }
        // Every outcome except Ok leaves an error-styled message; Ok has already handed the token
        // to Done.
        _msgOk = false;
    }

    private void EmailCodeForm()
    {
        var code = Field(T("login.code"), "");
        // Six characters at most, with the digits hint for on-screen keyboards.
        code.SetMaxLength(6);
        code.SetInputPurpose(InputPurpose.Digits);
        _card.Append(code);
        // The retry uses the _email and _password stored by SignInForm.
        var go = Primary(T("login.submit"), () => LoginAsync(code.GetText().Trim()));
        code.OnActivate += (_, _) => go.Activate();
        _card.Append(go);
        _card.Append(Link(T("login.back"), () => Go(Mode.SignIn), true));
    }

    private void SignUpForm()
    {
        var email = Field(T("login.email"), _email);
        var pw = Secret(T("login.password"));
        _card.Append(email);
        _card.Append(pw);
        var go = Primary(T("su.submit"), async () =>
        {
            _email = email.GetText().Trim();
            _password = pw.GetText();
            // On success the page moves to Verify, and the password is kept so the new account can
            // sign in once the code is verified.
            var r = await Services.SignUp.RegisterAsync(_email, _password, TelronexApp.Lang);
            if (r.Ok) { _mode = Mode.Verify; _msg = ""; }
            else { _msg = Problem(r); _msgOk = false; }
        });
        pw.OnActivate += (_, _) => go.Activate();
        email.OnActivate += (_, _) => pw.GrabFocus();
        _card.Append(go);
        _card.Append(Link(T("login.have_account"), () => { _email = email.GetText().Trim(); Go(Mode.SignIn); }));
    }

    private void VerifyForm()
    {
        var code = Field(T("login.code"), "");
        code.SetMaxLength(6);
        code.SetInputPurpose(InputPurpose.Digits);
        _card.Append(code);
        var go = Primary(T("su.verify"), async () =>
        {
            var r = await Services.SignUp.VerifyAsync(_email, code.GetText());
            if (!r.Ok) { _msg = Problem(r); _msgOk = false; return; }
            // the server may hand the token with the verified code; otherwise the new account signs in
            if (!string.IsNullOrEmpty(r.Token)) Done(r.Token);
            else await LoginAsync(null);
        });
        code.OnActivate += (_, _) => go.Activate();
        _card.Append(go);
        // The resend goes through RunAsync directly, so the busy guard and the network catch apply
        // to it as well.
        _card.Append(Link(T("su.resend"), () => _ = RunAsync(async () =>
        {
            var r = await Services.SignUp.ResendAsync(_email);
            (_msg, _msgOk) = r.Ok ? (T("su.resent"), true) : (Problem(r), false);
        })));
        _card.Append(Link(T("login.back"), () => Go(Mode.SignUp), true));
    }

    private void ForgotForm()
    {
        var email = Field(T("login.email"), _email);
        _card.Append(email);
        var go = Primary(T("su.forgot_send"), async () =>
        {
            _email = email.GetText().Trim();
            var r = await Services.SignUp.ForgotAsync(_email, TelronexApp.Lang);
            // Reset uses the stored _email both in its subtitle and in ResetAsync.
            if (r.Ok) { _mode = Mode.Reset; _msg = ""; }
            else { _msg = Problem(r); _msgOk = false; }
        });
        email.OnActivate += (_, _) => go.Activate();
        _card.Append(go);
        _card.Append(Link(T("login.back"), () => Go(Mode.SignIn), true));
    }

    private void ResetForm()
    {
        var code = Field(T("login.code"), "");
        code.SetMaxLength(6);
        code.SetInputPurpose(InputPurpose.Digits);
        var pw = Secret(T("su.reset_new"));
        var again = Secret(T("su.reset_again"));
        _card.Append(code);
        _card.Append(pw);
        _card.Append(again);
        var go = Primary(T("su.reset_submit"), async () =>
        {
            // Both new passwords go to ResetAsync; this page does not compare them.
            var r = await Services.SignUp.ResetAsync(_email, code.GetText(), pw.GetText(), again.GetText());
            if (!r.Ok) { _msg = Problem(r); _msgOk = false; return; }
            if (!string.IsNullOrEmpty(r.Token)) { Done(r.Token); return; }
            // The stored password is cleared and the page goes back to SignIn with a
            // success-styled message.
            _password = "";
            (_mode, _msg, _msgOk) = (Mode.SignIn, T("su.reset_done"), true);
        });
        again.OnActivate += (_, _) => go.Activate();
        _card.Append(go);
        _card.Append(Link(T("su.resend"), () => _ = RunAsync(async () =>
        {
            // A new reset code is requested the same way ForgotForm does.
            var r = await Services.SignUp.ForgotAsync(_email, TelronexApp.Lang);
            (_msg, _msgOk) = r.Ok ? (T("su.resent"), true) : (Problem(r), false);
        })));
        _card.Append(Link(T("login.back"), () => Go(Mode.SignIn), true));
    }

    /// <summary>Social sign-in: a pairing code opened in the browser, then polled until the browser hands
    /// the account back.</summary>
    private Button Social(Provider p)
    {
        var b = Button.New();
        b.AddCssClass("ory-social");
        var row = Box.New(Orientation.Horizontal, 10);
        row.SetHalign(Align.Center);
        row.Append(Ui.FaBrand(p switch
        {
            Provider.Google => "\uF1A0",
            Provider.Apple => "\uF179",
            Provider.Microsoft => "\uF3CA",
            _ => "\uF270",
        }, 16));
        // The label key joins login.with_ and the provider's code from AuthService.ProviderCode.
        row.Append(Label.New(T("login.with_" + AuthService.ProviderCode(p))));
        b.SetChild(row);
        b.SetSensitive(!_busy);
        // Pairing does not run through RunAsync: it does not set _busy and handles its own network
        // errors.
        b.OnClicked += (_, _) => _ = PairAsync(p);
        return b;
    }

    private async Task PairAsync(Provider p)
    {
        PairStart start;
        try { start = await Services.Auth.StartOrReusePairAsync(p); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or Telronex.Core.Api.ApiException)
        {
            Console.Error.WriteLine("pair: " + e.Message);
            Say(T("su.net_err"));
            return;
        }
        // The browser opens before polling starts, and the waiting message is shown for every
        // code, including a reused one.
        Ui.OpenUri(start.Url.ToString());
        Say(T("login.pair_wait"), true);
        if (_pair != null) return; // already polling: the new code joins the pending ones
        // The single token source is shared with Done, which cancels it when any other path signs
        // in.
        _pair = new CancellationTokenSource();
        try
        {
            var token = await Services.Auth.WaitAnyPairAsync(_pair.Token);
            // A null token means the wait ended without an account, and the page shows the timeout
            // message.
            if (token != null) Done(token);
            else Say(T("login.pair_timeout"));
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clearing the field lets the next social click start a new poll.
            _pair.Dispose();
            _pair = null;
        }
    }
}
