/*
 * Runs a first-run onboarding flow inside one vertical GTK box that is cleared and rebuilt by View
 * after every state change. OnboardingService.Screens turns the account steps, the fetched segment
 * options and the chosen segment into an ordered list of screen names, and _at picks the current
 * one. View draws progress dots, the current screen's body, a back/next bar and a legal footer.
 * Next on the profile screen submits the profile through Services.Onboarding.CompleteAsync. Past
 * the last screen, FinishAsync saves the chosen segment and subtype behind a waiting screen and
 * raises Done. Segment options stay empty until LoadAsync fetches them.
 */
using Gdk;
using Gtk;
using Telronex.Core.Auth;

// [[Onboarding.md]] — First‑run onboarding on the native frontend.

namespace Telronex.Desk.Views;

internal sealed class OnboardingPage
{
    /// <summary>
    /// Reads TelronexApp.Lang on each call, so every rebuilt view uses the language current at that
    /// moment.
    /// </summary>
    private static string T(string key) => Telronex.Core.I18n.Strings.Get(TelronexApp.Lang, key);
    /// <summary>
    /// Raised only from FinishAsync, either after a successful save or right away when there is
    /// nothing to save.
    /// </summary>
    public event Action? Done;
    private readonly Box _root = Box.New(Orientation.Vertical, 0);
    public Widget Widget => _root;

    private readonly AccountSteps _steps;
    /// <summary>
    /// Starts empty so the constructor can compute screens before any options arrive.
    /// </summary>
    private IReadOnlyList<OnbChoice> _segments = Array.Empty<OnbChoice>();
    /// <summary>
    /// Ordered screen names. "profile", "segment" and "subtype" have their own layouts; any other
    /// name, including the empty one FinishAsync appends, renders the waiting spinner.
    /// </summary>
    private List<string> _screens;
    /// <summary>
    /// Index into _screens. Screen returns "" when it is out of range, and that also hides the
    /// back/next bar.
    /// </summary>
    private int _at;
    /// <summary>
    /// Selected segment and subtype ids. Pick clears _sub whenever the segment changes to a
    /// different id.
    /// </summary>
    private string? _seg;
    private string? _sub;
    private string _err = "";
    /// <summary>
    /// True while a server call runs. It disables Back and Next and makes Enter and repeated
    /// NextAsync calls return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The form fields are mirrored from entry change handlers, so rebuilding the view keeps what
    /// the user typed.
    /// </summary>
    private string _name;
    private string _company;
    private bool _terms;
    private string _email = "";
    private string _emailCode = "";
    /// <summary>
    /// Points at the help label of the latest render and is only set when the relay email block is
    /// shown. SendCodeAsync writes its status into it.
    /// </summary>
    private Label? _emailMsg;

    public OnboardingPage(AccountSteps steps)
    {
        _steps = steps;
        _name = steps.RealName;
        _company = steps.CompanyName;
        _root.AddCssClass("ory-page");
        // The first render happens with no segment options, so the screen list may change once
        // LoadAsync completes.
        _screens = OnboardingService.Screens(steps, _segments, _seg);
        View();
    }

    public async Task LoadAsync()
    {
        // No options are fetched when the steps already mark onboarding as finished.
        if (_steps.OnboardingDone) return;
        try
        {
            _segments = await Services.Onboarding.OptionsAsync(TelronexApp.Lang);
            // Screens must run before View so the dots and the current index reflect the new list.
            Screens();
            View();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Empty options leave the flow exactly where it was.
            Console.Error.WriteLine($"onboarding options: {ex}");
        }
    }

    private void Screens()
    {
        // Remembers the name of the current screen rather than its index.
        var was = _at < _screens.Count ? _screens[_at] : null;
        _screens = OnboardingService.Screens(_steps, _segments, _seg);
        // Keeps the user on the same named screen if it is still in the new list, otherwise resets
        // to the first. For example, if the user is on "subtype" at index 2 and the new list drops
        // it, IndexOf gives -1 and _at becomes 0.
        var kept = was is null ? -1 : _screens.IndexOf(was);
        _at = kept < 0 ? 0 : kept;
    }

    private string Screen => _at < _screens.Count ? _screens[_at] : "";

    private void View()
    {
        // GetFirstChild is asked again after each removal, so the loop ends once the box is empty.
        for (Widget? c = _root.GetFirstChild(); c is not null; c = _root.GetFirstChild())
            _root.Remove(c);

        var top = CenterBox.New();
        Ui.Margins(top, 14, 24, 0, 24);
        var logo = Adw.Clamp.New();
        logo.SetMaximumSize(141);
        logo.SetChild(Ui.Logo(141, 52));
        logo.SetValign(Align.Center);
        top.SetStartWidget(logo);
        var dots = Box.New(Orientation.Horizontal, 8);
        dots.SetValign(Align.Center);
        // The current dot gets "on" and earlier dots get "done". For example, with 3 screens and
        // _at = 1 the dots are done, on, plain.
        for (var i = 0; i < _screens.Count; i++)
        {
            var dot = Box.New(Orientation.Horizontal, 0);
            dot.AddCssClass("ory-onb-dot");
            if (i == _at) dot.AddCssClass("on");
            else if (i < _at) dot.AddCssClass("done");
            dot.SetValign(Align.Center);
            dots.Append(dot);
        }
        top.SetCenterWidget(dots);
        _root.Append(top);

        // Each case gives a title, a subtitle, a body widget and whether Next is enabled. Segment
        // and subtype need a selection first. Subtypes come from the segment whose Id matches
        // _seg, or an empty list if none matches.
        var (title, sub, body, next) = Screen switch
        {
            "profile" => (T("onb.p1_title"), T("onb.p1_sub"), Profile(), true),
            "segment" => (T("onb.p2_title"), T("onb.p2_sub"), Cards(_segments, _seg, true, v => Pick(seg: v)),
                          _seg is not null),
            "subtype" => (T("onb.p3_title"), T("onb.p3_sub"),
                          Cards(_segments.FirstOrDefault(g => g.Id == _seg)?.Subtypes ?? Array.Empty<OnbChoice>(),
                                _sub, false, v => Pick(sub: v)), _sub is not null),
            _ => (T("onb.kit_wait"), "", (Widget)Adw.Spinner.New(), false),
        };

        var center = Box.New(Orientation.Vertical, 0);
        center.SetValign(Align.Center);
        center.SetVexpand(true);
        Ui.Margins(center, 18, 20, 16, 20);
        var heading = Ui.Label(title, "ory-onb-title", wrap: true);
        heading.SetJustify(Justification.Center);
        heading.SetHalign(Align.Center);
        heading.SetMarginBottom(10);
        center.Append(heading);
        // An empty subtitle, as on the waiting screen, adds no label or margin.
        if (sub.Length > 0)
        {
            var subl = Ui.Label(sub, "ory-onb-sub", wrap: true);
            subl.SetJustify(Justification.Center);
            subl.SetHalign(Align.Center);
            subl.SetMarginBottom(24);
            center.Append(subl);
        }
        // The profile form comes back as an Adw.Clamp that already centres itself; every other
        // body is centred here.
        if (body is not Adw.Clamp) body.SetHalign(Align.Center);
        center.Append(body);
        var err = Ui.Label(_err, "ory-onb-err", wrap: true);
        err.SetJustify(Justification.Center);
        err.SetHalign(Align.Center);
        err.SetMarginTop(14);
        // Reserves 20px of height so the layout does not jump when an error message appears.
        err.SetSizeRequest(-1, 20);
        center.Append(err);

        // Width-bound the column so labels, cards and the link row share one
        // centerline instead of drifting independently.
        var clamp = Adw.Clamp.New();
        clamp.SetMaximumSize(1060);
        clamp.SetChild(center);
        var scroller = ScrolledWindow.New();
        scroller.SetChild(clamp);
        scroller.SetVexpand(true);
        // Scrolls vertically only when needed and never horizontally.
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _root.Append(scroller);

        // The waiting screen has an empty name, so it gets no button bar.
        if (Screen.Length > 0)
        {
            var bar = CenterBox.New();
            Ui.Margins(bar, 0, 20, 20, 20);
            // Back is only offered after the first screen.
            if (_at > 0)
            {
                var back = Button.NewWithLabel(T("onb.back"));
                back.AddCssClass("flat");
                back.AddCssClass("ory-onb-back");
                back.SetSensitive(!_busy);
                back.OnClicked += (_, _) => Go(-1);
                bar.SetStartWidget(back);
            }
            var go = Button.NewWithLabel(T("onb.next"));
            go.AddCssClass("ory-onb-next");
            // Next needs both the screen's own condition and no call in progress.
            go.SetSensitive(next && !_busy);
            // Fire-and-forget; NextAsync guards itself against running twice.
            go.OnClicked += (_, _) => _ = NextAsync();
            bar.SetEndWidget(go);
            _root.Append(bar);
        }

        // The policy pages open in the browser.
        var legal = Box.New(Orientation.Horizontal, 0);
        legal.SetHalign(Align.Center);
        legal.SetMarginBottom(14);
        legal.Append(Ui.Label(T("footer.rights") + " · ", "ory-onb-legal", wrap: false));
        legal.Append(LinkButton(T("footer.privacy"), "privacy"));
        legal.Append(Ui.Label(" · ", "ory-onb-legal", wrap: false));
        legal.Append(LinkButton(T("footer.terms"), "terms"));
        _root.Append(legal);
    }

    /// The policy pages for the active language (pt/es/en).
    private static string LegalUri(string doc) => $"https://site.example/{
        (TelronexApp.Lang.Code switch { "pt" or "br" => "pt", "es" => "es", _ => "en" })}/{doc}";

    private static Widget LinkButton(string text, string doc)
    {
        var link = Label.New(null);
        // The visible text is escaped as Pango markup before it is wrapped in the anchor.
        link.SetMarkup($"<a href=\"{LegalUri(doc)}\">{GLib.Functions.MarkupEscapeText(text, -1)}</a>");
        link.AddCssClass("ory-onb-legal");
        Ui.OpenLinks(link);
        return link;
    }

    private Widget Profile()
    {
        var box = Box.New(Orientation.Vertical, 14);
        // [[OnboardingPage]] — clamp the form to 440px so it stays
        // visually centred instead of stretching across the window.
        var clamp = Adw.Clamp.New();
        // Both the maximum size and the tightening threshold are 440, so the form never grows past
        // 440px.
        clamp.SetMaximumSize(440);
        clamp.SetTighteningThreshold(440);
        clamp.SetChild(box);
        // Entry lengths are capped at 80 for the name and 120 for the company.
        var nameEntry = Entry(_name, 80, v => _name = v);
        nameEntry.SetPlaceholderText(T("onb.name"));
        box.Append(Labeled(T("onb.name"), nameEntry, T("onb.name_help")));
        var companyEntry = Entry(_company, 120, v => _company = v);
        companyEntry.SetPlaceholderText(T("onb.company"));
        box.Append(Labeled(T("onb.company"), companyEntry, null));
        // This block is only rendered when the steps report a relay email.
        if (_steps.IsRelayEmail)
        {
            // The relay email is verified here, before anything reaches
            // the server.
            var mail = Entry(_email, 160, v => _email = v);
            mail.SetPlaceholderText("you@email.com");
            mail.SetInputPurpose(InputPurpose.Email);
            box.Append(Labeled(T("onb.email"), mail, null));
            var code = Box.New(Orientation.Horizontal, 8);
            var send = Button.NewWithLabel(T("onb.send"));
            // The button passes itself in so it can be disabled while the request runs.
            send.OnClicked += (_, _) => _ = SendCodeAsync(send);
            code.Append(send);
            // The code entry accepts at most 6 characters.
            var codeEntry = Entry(_emailCode, 6, v => _emailCode = v);
            codeEntry.SetPlaceholderText(T("onb.code_ph"));
            codeEntry.SetInputPurpose(InputPurpose.Digits);
            codeEntry.SetHexpand(true);
            code.Append(codeEntry);
            box.Append(code);
            _emailMsg = Ui.Label(T("onb.relay_help"), "ory-onb-help", wrap: true);
            _emailMsg.SetXalign(0);
            box.Append(_emailMsg);
        }
        // The checkbox appears only while terms are not yet accepted. Its state lives in _terms,
        // so it survives rebuilds.
        if (!_steps.TermsAccepted)
        {
            var check = CheckButton.New();
            check.SetActive(_terms);
            check.OnToggled += (_, _) => _terms = check.GetActive();
            var legal = Label.New(null);
            // A builds an escaped anchor and E escapes plain text, so translated strings cannot
            // break the markup.
            legal.SetMarkup(
                $"{E("onb.accept_1")} {A("terms", "onb.terms")} {E("onb.accept_2")} " +
                $"{A("privacy", "onb.privacy")}. {E("onb.accept_3")} {A("cookies", "onb.cookies")}. " +
                $"{E("onb.age")}");
            legal.SetWrap(true);
            legal.SetXalign(0);
            // A one-character width hint together with hexpand lets the label wrap to the space it
            // gets instead of widening the row to fit its text.
            legal.SetMaxWidthChars(1);
            legal.SetHexpand(true);
            legal.AddCssClass("ory-text2");
            Ui.OpenLinks(legal);
            var row = Box.New(Orientation.Horizontal, 10);
            check.SetValign(Align.Start);
            row.Append(check);
            row.Append(legal);
            box.Append(row);
        }
        return clamp;

        string A(string doc, string key) => $"<a href=\"{LegalUri(doc)}\">{GLib.Functions.MarkupEscapeText(T(key), -1)}</a>";
        string E(string key) => GLib.Functions.MarkupEscapeText(T(key), -1);
    }

    private Entry Entry(string value, int max, Action<string> changed)
    {
        var entry = Gtk.Entry.New();
        entry.SetText(value);
        entry.SetMaxLength(max);
        entry.AddCssClass("ory-field");
        entry.AddCssClass("ory-onb-field");
        // Each keystroke pushes the full text into the backing field through the callback.
        entry.OnChanged += (_, _) => changed(entry.GetText());
        // [[OnboardingPage]] — Enter on any entry behaves like the
        // "Next" button.
        entry.OnActivate += (_, _) => { if (!_busy) _ = NextAsync(); };
        return entry;
    }

    private static Widget Labeled(string label, Widget box, string? help)
    {
        // Stacks the caption above the widget, with an optional help line below.
        var row = Box.New(Orientation.Vertical, 6);
        var l = Ui.Label(label, "ory-onb-label", wrap: false);
        l.SetXalign(0);
        row.Append(l);
        row.Append(box);
        if (help is not null)
        {
            var h = Ui.Label(help, "ory-onb-help", wrap: true);
            h.SetXalign(0);
            row.Append(h);
        }
        return row;
    }

    /// Sends a verification code to the relay contact email before it is
    /// saved — the address in hand is unproven.
    private async Task SendCodeAsync(Button send)
    {
        // The trimmed address must be non-empty and contain '@'. Otherwise the error text is shown
        // and no request is sent.
        var address = _email.Trim();
        if (address.Length == 0 || !address.Contains('@'))
        {
            _emailMsg?.SetText(T("onb.err_email"));
            return;
        }
        // Disabled while the request is in flight; afterwards the label shows either the sent text
        // or the error text, depending on the result.
        send.SetSensitive(false);
        var ok = await Services.Onboarding.SendEmailCodeAsync(address);
        send.SetSensitive(true);
        _emailMsg?.SetText(T(ok ? "onb.sent" : "onb.err_email"));
    }

    private Widget Cards(IReadOnlyList<OnbChoice> items, string? on, bool big, Action<string> pick)
    {
        // Card sizing derives from the widget's real layout width; before
        // the first layout pass it is 0 and 1060 stands in.
        var width = _root.GetWidth() > 0 ? _root.GetWidth() : 1060;
        // Capped at 1020. For example, a width of 1060 gives 1020 and a width of 800 gives 760.
        var maxTile = Math.Min(width - 40, 1020);
        // The cards column — the cap stops it widening to 12 columns on
        // a maximised window.
        var cols = big
            ? (_root.GetWidth() is > 0 and <= 1100 ? 2 : 4)
            : Math.Max(2, (maxTile + 10) / 190);
        // Big cards use 2 columns when the measured width is 1100 or less and 4 otherwise,
        // including before the first layout. Small cards use (maxTile + 10) / 190 with at least 2,
        // so maxTile 1020 gives 5. The count is then limited to the number of items, so 3 items
        // give 3 columns.
        cols = Math.Max(1, Math.Min(cols, Math.Max(1, items.Count)));

        // Columns are equal width. Big cards ask for min(maxTile, cols × 250), so 4 columns at
        // maxTile 1020 give 1000px; small cards ask for maxTile.
        var grid = Grid.New();
        grid.SetColumnHomogeneous(true);
        grid.SetColumnSpacing((uint)(big ? 14 : 10));
        grid.SetRowSpacing((uint)(big ? 14 : 10));
        // Cap the cards region at the tile budget so a subtype page
        // doesn't spread its tiles across a maximised window.
        grid.SetSizeRequest(big ? Math.Min(maxTile, cols * 250) : maxTile, -1);

        var n = 0;
        foreach (var c in items)
        {
            // The icon comes from KitsService.Glyph for the choice's icon name, at size 26 for big
            // cards and 20 for small ones.
            var icon = Ui.Fa(Telronex.Core.Kits.KitsService.Glyph(c.Icon), big ? 26 : 20);
            icon.AddCssClass("ory-onb-icon");
            icon.SetHalign(Align.Start);

            var name = Gtk.Label.New(c.Label);
            name.AddCssClass("ory-onb-card-name");
            name.SetWrap(true);
            name.SetWrapMode(Pango.WrapMode.WordChar);
            // WordChar wrapping can break long words, and the label stops at two lines with an end
            // ellipsis.
            name.SetLines(2);
            name.SetEllipsize(Pango.EllipsizeMode.End);
            name.SetMaxWidthChars(1);
            name.SetHexpand(true);
            name.SetXalign(0);

            Widget body;
            // Big cards stack the icon, name and optional hint vertically. Small cards put a
            // fixed-width icon beside the name.
            if (big)
            {
                var stack = Box.New(Orientation.Vertical, 6);
                stack.Append(icon);
                stack.Append(name);
                if (c.Hint.Length > 0)
                {
                    // The affordance's hint (`.onb-card-hint`).
                    var hint = Gtk.Label.New(c.Hint);
                    hint.AddCssClass("ory-onb-card-hint");
                    hint.SetWrap(true);
                    hint.SetMaxWidthChars(1);
                    hint.SetHexpand(true);
                    hint.SetXalign(0);
                    stack.Append(hint);
                }
                body = stack;
            }
            else
            {
                var row = Box.New(Orientation.Horizontal, 10);
                icon.SetSizeRequest(24, -1);
                icon.SetValign(Align.Center);
                row.Append(icon);
                row.Append(name);
                body = row;
            }

            var card = Button.New();
            card.SetChild(body);
            card.AddCssClass("ory-onb-card");
            if (!big) card.AddCssClass("small");
            // The selected card is found by matching its id against the current selection.
            if (c.Id == on) card.AddCssClass("on");
            // One rigid height for every card. Text wraps inside it; when
            // it no longer fits, the ellipsis caps it to two lines. Cards
            // are never allowed to resize on their own.
            card.SetSizeRequest(-1, big ? 120 : 54);
            // The tooltip carries the full label, since the name on the card may be ellipsized.
            card.SetTooltipText(c.Label);
            card.OnClicked += (_, _) => pick(c.Id);
            // Cards are placed row by row. For example, n = 5 with 4 columns lands in column 1,
            // row 1.
            grid.Attach(card, n % cols, n / cols, 1, 1);
            n++;
        }
        return grid;
    }

    private void Pick(string? seg = null, string? sub = null)
    {
        if (seg is not null)
        {
            // Picking the same segment again keeps the chosen subtype.
            if (_seg != seg) _sub = null;
            _seg = seg;
        }
        if (sub is not null) _sub = sub;
        _err = "";
        // The segment choice can change which screens exist, so the list is recomputed before
        // rendering.
        Screens();
        View();
    }

    private void Go(int d)
    {
        _err = "";
        // Keeps the index within the list. For example, with 3 screens at index 2, Go(1) stays at
        // 2; an empty list gives 0.
        _at = Math.Clamp(_at + d, 0, Math.Max(0, _screens.Count - 1));
        View();
    }

    private async Task NextAsync()
    {
        if (_busy) return;
        _err = "";
        // Only the profile screen submits data. A non-null result is a localization key for an
        // error, and the user stays on that screen.
        if (Screen == "profile")
        {
            _busy = true;
            var msg = await Services.Onboarding.CompleteAsync(_steps, _name, _company, _terms,
                                                              TelronexApp.Lang, _email, _emailCode);
            _busy = false;
            if (msg is not null)
            {
                _err = T(msg);
                View();
                return;
            }
        }
        // Advances when not on the last screen; otherwise finishes.
        if (_at < _screens.Count - 1)
        {
            Go(1);
            return;
        }
        await FinishAsync();
    }

    private async Task FinishAsync()
    {
        // Nothing is saved when onboarding was already done or no segment was chosen; Done fires
        // right away.
        if (_steps.OnboardingDone || _seg is null)
        {
            Done?.Invoke();
            return;
        }
        _busy = true;
        // Show the waiting screen while the kit is being set up.
        var at = _at;
        // Appends an empty screen name, which renders the spinner and hides the button bar.
        _screens = [.. _screens, ""];
        _at = _screens.Count - 1;
        View();
        try
        {
            await Services.Onboarding.FinishAsync(_seg, _sub, TelronexApp.Lang);
            Done?.Invoke();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed save must not leave onboarding endless and must not
            // trap the guest on the waiting screen — they can retry.
            Console.Error.WriteLine($"onboarding: {ex.Message}");
            _busy = false;
            // Removes the appended waiting screen, restores the previous index and re-enables
            // input.
            _screens.RemoveAt(_screens.Count - 1);
            _at = at;
            _err = T("onb.err_generic");
            View();
        }
    }
}
