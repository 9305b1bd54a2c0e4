/*
 * Builds the AI agent profile editor: a scrollable column of cards (identity, business, style,
 * languages, three long texts, voice), a section rail that scrolls to each card, and a test panel
 * that sits docked on the right or slides in as a drawer on narrow windows. The page first shows a
 * spinner, loads the profile once through AiProfileService into the shared record _p, then builds
 * every card from it. Each control writes a single field through SaveAsync as soon as it changes
 * or loses focus. Local state (_p, chip highlights, saved texts) is only updated after SaveAsync
 * reports success, so the screen never shows a value the server rejected.
 */
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using Graphene;
using Gsk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

internal sealed class AiProfilePage : ISectionedPage
{
    /// <summary>
    /// The toast overlay is the outermost widget, so toasts float over the rail, the page and the
    /// test drawer alike.
    /// </summary>
    public Gtk.Widget Widget => _toasts;
    private static Lang L => TelronexApp.Lang;
    /// <summary>
    /// Looks up a UI string in the app's current language at call time, so a language change is
    /// picked up by widgets built afterwards.
    /// </summary>
    private static string T(string key) => Strings.Get(L, key);

    private readonly AiProfileService _svc = new(Services.Api);
    private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    private readonly Gtk.Box _page = Gtk.Box.New(Orientation.Vertical, 14);
    /// <summary>
    /// Empty profile with every field null, used when loading fails so every card still builds from
    /// defaults and null checks.
    /// </summary>
    private AiProfileFields _p = new(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);

    // O teste mora ao lado do perfil, à direita; numa janela estreita ele vira
    // uma aba vertical do lado direito, que abre uma gaveta sobre a página.
    private readonly AiExtrasService _extras = new(Services.Api, () => Services.Session.Token, "linux", "1.2.99");
    private readonly Gtk.Box _tryDock = Gtk.Box.New(Orientation.Vertical, 0);
    private readonly Gtk.Box _tryDrawer = Gtk.Box.New(Orientation.Vertical, 0);
    private readonly Gtk.Button _tryTab = Gtk.Button.New();
    /// <summary>
    /// The test panel; its single widget is moved between _tryDock and _tryDrawer by Dock, never
    /// shown in both.
    /// </summary>
    private readonly AiProfileTry _try;

    private Gtk.Widget? _railBox;   // o menu lateral; some no Embed
    private Gtk.Box? _avatarDisc;   // o disco do avatar
    private string? _only;          // o catálogo pede só uma seção isolada
    private Gtk.ScrolledWindow? _scroll;
    private Gtk.Entry? _name;
    private Gtk.Entry? _realName;
    private Gtk.Entry? _company;
    private Gtk.Entry? _handle;
    private Gtk.Label? _handleState;
    private Gtk.Box? _voices;
    private Gtk.Label? _voiceCurrent;
    /// <summary>
    /// Only the last test clip is kept, so the next test can pause it before starting another.
    /// </summary>
    private Gtk.MediaFile? _player;
    /// <summary>
    /// Name of a freshly cloned voice, shown as the current voice until the native list itself
    /// contains that id.
    /// </summary>
    private string? _cloneName;
    /// <summary>
    /// Hides the section rail when the page is embedded in another view that has its own
    /// navigation.
    /// </summary>
    public void Embed() => _railBox?.SetVisible(false);

    /// <summary>
    /// May be called before the profile has loaded; LoadAsync calls ApplyOnly again once the
    /// sections exist.
    /// </summary>
    public void ShowOnly(string key)
    {
        _only = key;
        ApplyOnly();
    }

    // Uma página isolada esconde o cabeçalho e as demais seções.
    private void ApplyOnly()
    {
        // Nothing to hide when no single section was requested; the full page stays as built.
        if (_only is null) return;
        _page.GetFirstChild()?.SetVisible(false); // título
        _page.GetFirstChild()?.GetNextSibling()?.SetVisible(false); // subtítulo
        foreach (var (_, k) in SectionMenus.AiProfile)
            SectionOf(k)?.SetVisible(k == _only);
    }

    // As seções da página (depois do título e do subtítulo)
    // — a mesma ordem do menu lateral.
    public Widget? SectionOf(string key)
    {
        // Index of the key in the menu, which is also the section's position among the page
        // children after the two header labels.
        var index = Array.FindIndex(SectionMenus.AiProfile, s => s.L == key);
        if (index < 0) return null;
        var widget = _page.GetFirstChild();
        // Walks index + 2 siblings to skip the title and subtitle; for index 0 it returns the
        // third child. Returns null if the page has fewer children, which is the case before
        // loading.
        for (var i = 0; widget is not null && i < index + 2; widget = widget.GetNextSibling(), i++) { }
        return widget;
    }

    // A foto nova, para o dono do cabeçalho refletir na hora.
    public event Action<Uri>? AvatarChanged;

    private readonly Gtk.Box _secRail = Gtk.Box.New(Orientation.Vertical, 6);
    private readonly Gtk.Button _oryChip = Gtk.Button.New(); // o crachá do OryId, no cabeçalho do card
    /// <summary>
    /// Also compared in the handle field's change handler, so typing back the saved handle clears
    /// the availability message.
    /// </summary>
    private string _handleSaved = "";           // o que já foi gravado - a grava só acontece se mudou
    private readonly Gtk.LinkButton _handleLink = Gtk.LinkButton.New("https://id.example"); // /@handle do agente
    public event Action<string, string>? OpenPage;

    // O trilho lateral: um ícone por seção, que rola até ela.
    private void SectionRail()
    {
        var menu = SectionMenus.AiProfile;
        var sections = new List<Widget>();
        // Collects every page child in order, then keeps the ones after the two header labels, one
        // per menu entry.
        for (var w = _page.GetFirstChild(); w is not null; w = w.GetNextSibling()) sections.Add(w);
        sections = [.. sections.Skip(2).Take(menu.Length)]; // depois do cabeçalho (título e subtítulo)
        for (var i = 0; i < menu.Length && i < sections.Count; i++)
        {
            var target = sections[i];
            var item = Gtk.Button.New();
            item.SetChild(Ui.Fa(menu[i].I, 17));
            item.AddCssClass("ory-act-item");
            item.SetTooltipText(T("ai.nav." + menu[i].L));
            // Each button captures its own target; the click reads the section's Y offset relative
            // to _page and sets the scroll position to it, so the section lands at the top of the
            // view.
            item.OnClicked += (_, _) =>
            {
                // ComputeBounds fails for a widget that is not yet allocated, in which case the
                // click does nothing.
                if (_scroll is not null && target.ComputeBounds(_page, out var b))
                    _scroll.GetVadjustment().SetValue(b.GetY());
            };
            _secRail.Append(item);
        }
    }

    // Acima de 1440 px o teste fica acoplado ao lado do perfil; até isso
    // vira uma aba vertical no lado direito, cuja tela abre uma gaveta sobre a página.
    private void Dock(bool wide)
    {
        // The tab is the only way to open the drawer, so it shows exactly when the dock is hidden.
        _tryTab.SetVisible(!wide);
        _tryDock.SetVisible(wide);
        if (!wide)
        {
            // Numa janela estreita o teste desce do dock para a gaveta.
            if (_try.Widget.GetParent() == _tryDock)
            {
                // A GTK widget has a single parent, so the test panel must be removed from the
                // dock before it is appended to the drawer; the parent check keeps repeated calls
                // from doing it twice.
                _tryDock.Remove(_try.Widget);
                _tryDrawer.Append(_try.Widget);
            }
            return;
        }
        // Going wide closes any open drawer before taking the panel back, so no empty drawer is
        // left over the page.
        _tryDrawer.SetVisible(false);
        if (_try.Widget.GetParent() == _tryDrawer)
        {
            _tryDrawer.Remove(_try.Widget);
            _tryDock.Append(_try.Widget);
        }
    }

    public AiProfilePage()
    {
        Ui.Margins(_page, 30, 26, 60, 40);
        _page.Append(Ui.Label(T("w.prof_page_title"), "ory-ai-title"));
        var sub = Ui.Label(T("w.prof_page_sub"), "ory-dash-sub");
        sub.SetMarginBottom(4);
        _page.Append(sub);
        var spinner = Gtk.Spinner.New(); spinner.SetSpinning(true); spinner.SetHalign(Align.Start);
        // Placeholder third child; LoadAsync removes it before appending the sections, which keeps
        // the index + 2 rule of SectionOf valid once loaded.
        _page.Append(spinner);

        var clamp = Adw.Clamp.New();
        // Keeps the form at most 1000 px wide however wide the window grows; only vertical
        // scrolling is allowed.
        clamp.SetMaximumSize(1000);
        clamp.SetChild(_page);
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetHexpand(true);
        scroll.SetChild(clamp);

        // The test panel gets the page toast and a close action that hides the drawer.
        _try = new AiProfileTry(_extras, Toast, () => _tryDrawer.SetVisible(false));
        _scroll = scroll; // o trilho rola até a seção
        var content = Gtk.Box.New(Orientation.Horizontal, 0);
        var rail = Gtk.ScrolledWindow.New();
        rail.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        rail.SetChild(_secRail);
        rail.AddCssClass("ory-act-railbox");
        _secRail.AddCssClass("ory-act-rail");
        content.Append(_railBox = rail);
        content.Append(scroll);
        Ui.Margins(_tryDock, 22, 20, 22, 0);
        // Docked width of 360 px for the test panel, next to the 1000 px clamp.
        _tryDock.SetSizeRequest(360, -1);
        _tryDock.Append(_try.Widget);
        content.Append(_tryDock);

        var layers = Gtk.Overlay.New();
        layers.SetChild(content);

        // A aba dobrável do lado direito, girada 90°.
        var tabBox = Gtk.Box.New(Orientation.Vertical, 1);
        var tabIcon = Ui.Fa("\uf086", 13, true);
        tabIcon.SetMarginBottom(7);
        tabBox.Append(tabIcon);
        var word = Gtk.Label.New(Strings.Get(L, "aix.try.tab"));
        word.AddCssClass("ory-aix-tabword");
        // The label's natural pixel size is read before rotation so the container can be sized
        // with width and height swapped.
        word.GetLayout().GetPixelSize(out var wordWidth, out var wordHeight);
        var rotated = Gtk.Fixed.New();
        rotated.Put(word, 0, 0);
        var rotation = Point.Alloc();
        rotation.Init(wordHeight, 0);
        // The text is turned 90 degrees and shifted right by its own height so the rotated text
        // lands inside the box instead of to its left; for a 60 by 16 px word the box becomes 16
        // px wide and 60 px tall.
        rotated.SetChildTransform(word, Gsk.Transform.New().Translate(rotation).Rotate(90));
        rotated.SetSizeRequest(wordHeight, wordWidth);
        rotated.SetHalign(Align.Center);
        tabBox.Append(rotated);
        _tryTab.SetChild(tabBox);
        _tryTab.AddCssClass("ory-aix-tab");
        _tryTab.SetHalign(Align.End);
        _tryTab.SetValign(Align.Start);
        _tryTab.SetMarginTop(60);
        _tryTab.SetTooltipText(Strings.Get(L, "aix.try.tab"));
        _tryTab.SetVisible(false);
        // Only shows the drawer; the drawer is closed by the test panel's close action or by Dock
        // when the window grows wide.
        _tryTab.OnClicked += (_, _) => _tryDrawer.SetVisible(true);
        layers.AddOverlay(_tryTab);

        _tryDrawer.AddCssClass("ory-aix-drawer");
        _tryDrawer.SetHalign(Align.End);
        _tryDrawer.SetSizeRequest(430, -1);
        _tryDrawer.SetVisible(false);
        layers.AddOverlay(_tryDrawer);

        var bin = Adw.BreakpointBin.New();
        // Minimum size of 360 by 300 px, the smallest window the breakpoint layout is laid out
        // for.
        bin.SetSizeRequest(360, 300);
        bin.SetChild(layers);
        // The narrow breakpoint applies at widths up to 1440 px and moves the test panel into the
        // drawer; leaving it docks the panel again.
        var narrow = Adw.Breakpoint.New(Adw.BreakpointCondition.NewLength(
            Adw.BreakpointConditionLengthType.MaxWidth, 1440, Adw.LengthUnit.Px));
        narrow.OnApply += (_, _) => Dock(false);
        narrow.OnUnapply += (_, _) => Dock(true);
        bin.AddBreakpoint(narrow);
        _toasts.SetChild(bin);
        // Loading runs without being awaited so the constructor returns at once with the spinner
        // showing.
        _ = LoadAsync(spinner);
    }

    private async Task LoadAsync(Widget spinner)
    {
        try
        {
            var me = await _svc.ProfileAsync();
            // A response without a profile keeps the current record instead of clearing it.
            _p = me.Profile ?? _p;
            // The test panel learns at load time whether replies are spoken, as the audio switch
            // is the other place that sets it.
            _try.VoiceReplies = _p.AudioReplies == true;
        }
        catch (ApiException e) { Console.Error.WriteLine("ai profile: " + e.Message); }
        // On an API failure the page is still built from the empty record; the error only goes to
        // stderr.
        _page.Remove(spinner);
        // Append order defines section order, which SectionOf, SectionRail and the side menu all
        // rely on.
        _page.Append(Hero());
        _page.Append(Business());
        _page.Append(Style());
        _page.Append(Languages());
        _page.Append(LongText("\uF4FE", T("ai.r"), "agent_role", "function", _p.AgentRole, T("w.prof_hint_agent_role")));
        _page.Append(LongText("\uF140", T("w.prof_section_objective"), "conversation_goal", "goal", _p.ConversationGoal, T("w.bt_pf_goal_hint")));
        _page.Append(LongText("\uF3ED", T("w.prof_section_rules"), "restrictions", "rules", _p.Restrictions, T("w.bt_pf_rules_hint")));
        _page.Append(Voice());
        // Rail, single-section view and the two badge loads run only after the sections exist,
        // since each of them looks up or fills widgets created above.
        SectionRail();
        ApplyOnly();
        _ = OryIdAsync();
        _ = HandleAsync();
    }

    private static Gtk.Box Card(Gtk.Widget child, string css = "ory-dash-card")
    {
        var card = Gtk.Box.New(Orientation.Vertical, 0);
        card.AddCssClass(css);
        card.AddCssClass("ory-card-pad-lg");
        card.Append(child);
        return card;
    }

    // cabeçalho da seção: ícone + título em caixa-alta
    private static Gtk.Widget SectionHead(string glyph, string title)
    {
        var head = Gtk.Box.New(Orientation.Horizontal, 8);
        var icon = Ui.Fa(glyph, 12);
        icon.AddCssClass("ory-cyan");
        head.Append(icon);
        head.Append(Ui.Label(title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-ai-sechead"));
        head.SetMarginBottom(14);
        return head;
    }

    private static Gtk.Label Label(string text)
    {
        var l = Ui.Label(text, "ory-ai-label");
        l.SetMarginBottom(6);
        return l;
    }

    private static Gtk.Label Hint(string text)
    {
        var l = Ui.Label(text, "ory-ai-hint", true);
        l.SetMarginTop(4);
        return l;
    }

    /// <summary>
    /// A null value becomes an empty field; a max of zero or less leaves the length unlimited.
    /// </summary>
    private static Gtk.Entry Field(string value, int max = 0)
    {
        var e = Gtk.Entry.New();
        e.SetText(value ?? "");
        if (max > 0) e.SetMaxLength(max);
        e.AddCssClass("ory-ai-field");
        return e;
    }

    // salva o campo ao sair dele ou no Enter
    private void SaveOnLeave(Gtk.Entry entry, string field, Func<string, string>? clean = null)
    {
        // Baseline for the comparison is the trimmed text when the handlers are attached, updated
        // only after a successful save.
        var saved = entry.GetText().Trim();
        async Task Save()
        {
            // The optional clean function replaces the default trim, so the name field saves with
            // its own name rule.
            var v = (clean ?? (s => s.Trim()))(entry.GetText());
            if (v == saved) return; // igual ao gravado: não chama a rede à toa
            // A failed save leaves the baseline untouched, so the next focus loss or Enter tries
            // again with the same text.
            if (await SaveAsync(field, v)) saved = v;
        }
        var focus = Gtk.EventControllerFocus.New();
        // Both leaving the field and pressing Enter save; the baseline check stops the second call
        // when both fire for the same text.
        focus.OnLeave += (_, _) => _ = Save();
        entry.AddController(focus);
        entry.OnActivate += (_, _) => _ = Save();
    }

    // a pílula: borda fina; selecionada = preenchida
    private static Gtk.Button Chip(Gtk.Widget content, bool on)
    {
        var b = Gtk.Button.New();
        b.SetChild(content);
        b.AddCssClass("ory-ai-chip");
        if (on) b.AddCssClass("on");
        return b;
    }
    private static void Paint(Gtk.Button b, bool on)
    { if (on) b.AddCssClass("on"); else b.RemoveCssClass("on"); }

    /// <summary>
    /// A single-choice chip group: on decides each chip's initial highlight and pick saves a value,
    /// returning whether it worked.
    /// </summary>
    private static Widget Chips(IEnumerable<(string value, string label)> items,
                                Func<string, bool> on, Func<string, Task<bool>> pick)
    {
        var wrap = Wrap.New();
        wrap.SetChildSpacing(8);
        wrap.SetLineSpacing(8);
        var chips = new List<(Gtk.Button button, string value)>();
        foreach (var item in items)
        {
            var value = item.value;
            // Each chip captures its own value in a local copy, so the click handler saves the
            // chip it belongs to.
            var b = Chip(Gtk.Label.New(item.label), on(value));
            chips.Add((b, value));
            b.OnClicked += async (_, _) =>
            {
                if (await pick(value)) // só repinta se salvou - chip selecionado que não gravou é mentira
                    foreach (var (cb, cv) in chips) Paint(cb, cv == value);
            };
            wrap.Append(b);
        }
        return wrap;
    }

    private static Widget Flag(string code)
    {
        // Flag images are looked up by the lowercased code under flags, as a 19 px image.
        var image = Gtk.Image.NewFromFile(Ui.Asset("flags/" + code.ToLowerInvariant() + ".png"));
        image.SetPixelSize(19);
        return image;
    }

    // O switch grava no ato e desfaz se der erro.
    private Widget SwitchRow(string title, string desc, string field, bool on, Action<bool>? changed = null)
    {
        var row = Gtk.Box.New(Orientation.Horizontal, 14);
        var texts = Gtk.Box.New(Orientation.Vertical, 3);
        texts.SetHexpand(true);
        texts.Append(Ui.Label(title, "ory-dash-rowtitle"));
        texts.Append(Ui.Label(desc, "ory-ai-hint", true));
        row.Append(texts);
        var sw = Gtk.Switch.New();
        sw.SetActive(on);
        sw.AddCssClass("ory-sw");
        sw.SetValign(Align.Start); // com descrição alta, a chave ancora no topo do texto
        sw.SetTooltipText(title);
        // Guards against the handler re-entering itself when the code below sets the switch state.
        var filling = false;
        sw.OnStateSet += (__, e) =>
        {
            // Changes made while filling are let through untouched so GTK applies them normally.
            if (filling) return false;
            var want = e.State;
            _ = SaveOrRevert();
            // Returning true tells GTK the state is handled here; the switch shows the new
            // position but its state is only committed after the save returns.
            return true;
            async Task SaveOrRevert()
            {
                var ok = await SaveAsync(field, want);
                filling = true;
                // Both state and active are set to the saved value, or back to the old one on
                // failure; turning a switch on with a failed save puts it back off.
                sw.SetState(ok ? want : !want);
                sw.SetActive(ok ? want : !want);
                filling = false;
                // The callback only runs after a successful save, so dependent widgets never show
                // a setting the server refused.
                if (ok) changed?.Invoke(want);
            }
        };
        row.Append(sw);
        return row;
    }

    // === nome, handle, gênero e assinatura (card de cima) ========
    private Widget Hero()
    {
        var card = Gtk.Box.New(Orientation.Horizontal, 30);
        var left = Gtk.Box.New(Orientation.Horizontal, 22);
        left.SetHexpand(true);
        left.Append(Avatar());
        var stack = Gtk.Box.New(Orientation.Vertical, 8);
        stack.SetHexpand(true);
        var nameLine = Gtk.Box.New(Orientation.Horizontal, 10);
        // Limit of 12 characters, enforced by the entry itself.
        _name = Field(_p.AiName, 12); // até 12 caracteres
        _name.RemoveCssClass("ory-ai-field");
        _name.AddCssClass("ory-ai-name");
        _name.SetWidthChars(10);
        _name.SetTooltipText(T("w.bt_pf_name_rule"));
        _name.OnChanged += (_, _) =>
        {
            // Rewrites the text whenever the clean rule changes it; the nested change event then
            // finds clean equal to the text and stops.
            var clean = AiProfileService.CleanName(_name.GetText());
            if (clean != _name.GetText()) _name.SetText(clean);
        };
        // The clean rule is also used at save time so the saved value matches what the field
        // shows.
        SaveOnLeave(_name, "nome_job", AiProfileService.CleanName);
        // o teste acompanha o nome ao sair do campo, sem depender do salvar.
        var nameFoot = Gtk.EventControllerFocus.New();
        // Own focus controller so the test panel gets the new name even when the save is skipped
        // or fails.
        nameFoot.OnLeave += (_, _) => _try.SetName(_name.GetText(), PhotoUri());
        _name.AddController(nameFoot);
        nameLine.Append(_name);
        nameLine.Append(Ui.Fa("\uF303", 13)); // lápis ao lado do nome
        nameLine.Append(_oryChip);   // o crachá do OryId
        stack.Append(nameLine);
        stack.Append(Ui.Label(T("w.bt_pf_hero_sub"), "ory-ai-muted", true));
        stack.Append(Hint(T("w.bt_pf_name_rule")));
        stack.Append(HandleBox());
        // gênero: filtra as vozes nativas
        stack.Append(Chips(
            [("male", "♂ " + T("")), ("female", "♀ " + T("w.bt_pf_female")), ("neutral", "◐ " + T("w.bt_pf_neutral"))],
            g => g == (_p.Gender ?? "").ToLowerInvariant(),
            async g =>
            {
                if (!await SaveAsync("genero", g)) return false;
                // The record only takes the new gender after the save succeeded, and the voice
                // list is then reloaded against it.
                _p = _p with { Gender = g };
                _ = VoicesAsync(); // gênero novo → outras vozes nativas
                return true;
            }));
        stack.Append(SwitchRow(T("w.prof_label_use_agent_name"), T("w.prof_hint_use_agent_name"), "use_agent_name", _p.UseAgentName == true));
        left.Append(stack);
        card.Append(left);

        // assinatura: só aparece com o switch ligado
        var right = Gtk.Box.New(Orientation.Vertical, 8);
        right.SetSizeRequest(360, -1);
        var sigBox = Gtk.Box.New(Orientation.Vertical, 8);
        // Starts visible only when the stored flag is explicitly true.
        sigBox.SetVisible(_p.SignatureEnabled == true);
        var sigHead = Gtk.Box.New(Orientation.Horizontal, 10);
        var sigHeadText = SectionHead("\uF5B7", T("w.prof_label_signature"));
        sigHeadText.SetHexpand(true);
        sigHead.Append(sigHeadText);
        right.Append(sigHead);
        // o switch mora ao lado do título, na mesma linha
        sigHead.Append(SwitchRow("", "", "signature_enabled", _p.SignatureEnabled == true, on => { sigBox.SetVisible(on); UpdateSignature(); }));
        var sigNote = Hint(T("w.prof_hint_signature"));
        right.Append(sigNote);
        var sigText = Field(_p.SignatureText, 120); // o texto da assinatura
        SaveOnLeave(sigText, "signature_text");
        // The record's text is updated on every keystroke only for the preview; the server copy is
        // written by SaveOnLeave.
        sigText.OnChanged += (_, _) => { _p = _p with { SignatureText = sigText.GetText() }; UpdateSignature(); }; // preview ao vivo
        sigBox.Append(Label(T("w.prof_signature_custom_label")));
        sigBox.Append(sigText);
        sigBox.Append(Label(T("w.prof_signature_preview_label")));
        _sigPreview = Ui.Label("", "ory-ai-sig", true);
        sigBox.Append(_sigPreview);
        right.Append(sigBox);
        card.Append(right);
        // First preview run, after _sigPreview exists; earlier calls return at once.
        UpdateSignature();
        return Card(card, "ory-ai-hero");
    }

    // --- avatar: a foto da conta logada, quando houver ---
    private static Uri? PhotoUri()
    {
        var acct = Telronex.Desk.Services.Session.Me?.Id;
        // A missing or empty account id means no photo, so the disc keeps showing the initial.
        return acct is { Length: > 0 } ? AiExtrasService.PhotoOf(acct) : null;
    }

    private Widget Avatar()
    {
        _avatarDisc = Gtk.Box.New(Orientation.Vertical, 0);
        _avatarDisc.SetSizeRequest(78, 78);
        // Hidden overflow clips the square picture to the round shape the CSS gives the disc.
        _avatarDisc.SetOverflow(Overflow.Hidden);
        _avatarDisc.AddCssClass("ory-ai-avatar");
        ShowPhoto(PhotoUri());
        var frame = Gtk.Overlay.New();
        frame.SetChild(_avatarDisc);
        var pen = Ui.Fa("\uF304", 10);
        pen.AddCssClass("ory-aix-pen");
        pen.SetHalign(Align.End);
        pen.SetValign(Align.End);
        frame.AddOverlay(pen);
        var button = Gtk.Button.New();
        button.SetChild(frame);
        button.AddCssClass("ory-aix-avbtn");
        button.SetValign(Align.Start);
        button.SetTooltipText(T("w.prof_edit_photo_tt"));
        button.OnClicked += async (_, _) =>
        {
            // The photo dialog starts from the current account photo or, when there is none, from
            // the official default; null means the user closed it without a new photo.
            var url = await new AiProfilePhoto(_extras, Toast).ShowAsync(button, PhotoUri() ?? AiExtrasService.Official);
            if (url is null) return;
            ShowPhoto(url);
            // The test panel gets the new photo along with the name currently in the field,
            // falling back to the loaded name.
            _try.SetName(_name?.GetText() ?? _p.AiName, url);
            AvatarChanged?.Invoke(url); // o cabeçalho troca no ato
        };
        return button;
    }

    // O disco do avatar: a inicial do nome e, quando a foto carrega, a foto no lugar dela.
    private void ShowPhoto(Uri? photo)
    {
        // Before Avatar runs there is no disc to fill.
        if (_avatarDisc is null) return;
        while (_avatarDisc.GetFirstChild() is { } child) _avatarDisc.Remove(child);
        // First character of the AI name in upper case, or A when the name is empty.
        var letter = Gtk.Label.New((string.IsNullOrEmpty(_p.AiName) ? "AI" : _p.AiName)[..1].ToUpperInvariant());
        letter.SetVexpand(true);
        _avatarDisc.Append(letter);
        if (photo is null) return;
        var pic = Gtk.Picture.New();
        pic.SetContentFit(ContentFit.Cover);
        pic.SetCanShrink(true);
        pic.SetSizeRequest(78, 78);
        // The initial stays until the image has loaded; the callback then swaps the picture in, so
        // a photo that fails to load leaves the letter.
        Ui.LoadAsync(photo, t =>
        {
            pic.SetPaintable(t);
            _avatarDisc.Remove(letter);
            _avatarDisc.Append(pic);
        });
    }

    private Gtk.Label? _sigPreview;
    private void UpdateSignature()
    {
        if (_sigPreview is null) return;
        // Uses the live texts of the name and real-name fields instead of the stored record, so
        // the preview follows typing before anything is saved.
        var p = _p with { AiName = _name?.GetText() ?? _p.AiName, RealName = _realName?.GetText() ?? _p.RealName };
        _sigPreview.SetText(AiProfileService.SignaturePreview(p, T));
    }

    // === OryId do agente: o crachá só aparece quando o agente tem um ===
    private async Task OryIdAsync()
    {
        // Hidden from the start so no empty badge shows while the request runs or when the agent
        // has no id.
        _oryChip.SetVisible(false);
        try
        {
            var info = await _svc.AgentAsync();
            if (string.IsNullOrEmpty(info.OryId)) return;
            var box = Gtk.Box.New(Orientation.Horizontal, 6);
            var icon = Ui.Fa("\uF132", 11);
            icon.AddCssClass("ory-accent");
            box.Append(icon);
            box.Append(Ui.Label("ORY ID", "ory-ai-oryl"));
            box.Append(Ui.Label(info.OryId, "ory-ai-oryv"));
            _oryChip.SetChild(box);
            _oryChip.AddCssClass("ory-ai-orychip");
            _oryChip.SetValign(Align.Center);
            _oryChip.SetTooltipText(T("w.prof_ory_title"));
            // The identity popup opens next to the badge, with the name from the field, and may
            // ask the page owner to open another page through OpenPage.
            _oryChip.OnClicked += async (_, _) =>
                await new AiProfileIdentity(_extras, Toast, (pg, path) => OpenPage?.Invoke(pg, path)).ShowAsync(_oryChip, _name?.GetText() ?? _p.AiName ?? "");
            _oryChip.SetVisible(true);
        }
        catch (ApiException e) { Console.Error.WriteLine("agent: " + e.Message); }
    }

    private void HandleLink()
    {
        // The saved handle is escaped before it goes into the link address, and the link is shown
        // only when a handle has been saved.
        if (_handleSaved.Length > 0) _handleLink.SetUri("https://id.example/@" + Uri.EscapeDataString(_handleSaved));
        _handleLink.SetVisible(_handleSaved.Length > 0);
    }

    private Widget HandleBox()
    {
        var box = Gtk.Box.New(Orientation.Vertical, 0);
        var head = Ui.Label(T("ai.h.ai"), "ory-ai-hcap");
        head.SetMarginTop(4);
        head.SetMarginBottom(4);
        box.Append(head);
        var line = Gtk.Box.New(Orientation.Horizontal, 0);
        line.AddCssClass("ory-ai-handle");
        line.Append(Ui.Label("@", "ory-ai-at"));
        _handle = Gtk.Entry.New();
        // Handles are at most 30 characters long.
        _handle.SetMaxLength(30);
        _handle.SetHexpand(true);
        _handle.AddCssClass("ory-ai-handle-in");
        _handle.SetTooltipText(T("ai.h.ai"));
        line.Append(_handle);
        _handleState = Ui.Label("", "ory-ai-hstate"); // "já existe!" discreto, fora do campo
        line.Append(_handleState);
        box.Append(line);
        box.Append(Hint(T("ai.h.hai")));
        _handleLink.SetLabel(T("ai.h.see"));
        _handleLink.SetHalign(Align.Start);
        _handleLink.SetVisible(false);
        _handleLink.OnActivateLink += (_, _) =>
        {
            Ui.OpenUri(_handleLink.GetUri());
            return true;
        };
        box.Append(_handleLink);

        // Shared between the change handler and every pending check; each keystroke increments it,
        // and a check may only report while its own number is still current.
        var generation = 0; // cada tecla nova abandona a resposta de servidor que ia chegando
        _handle.OnChanged += (_, _) =>
        {
            var clean = AiProfileService.CleanHandle(_handle.GetText());
            if (clean != _handle.GetText())
            {
                // Setting the cleaned text fires this handler again with a clean value, which then
                // runs the check; returning here avoids a second check for the same edit.
                _handle.SetText(clean); // o campo só aceita o que a regra do handle permite
                _handle.SetPosition(-1);
                return;
            }
            // Typing "ab" then "abc" within 350 ms makes mine 1 and then 2; the first check wakes,
            // sees 1 not equal 2 and quits, so only "abc" reaches the server.
            var mine = ++generation;
            // An empty field or the already saved handle needs no check, and the message is
            // cleared.
            if (clean.Length == 0 || clean == _handleSaved) { State("", true); return; }
            // A null flag shows the checking message with neither the ok nor the error style.
            State(T("ai.h.chk"), null);
            async Task Check()
            {
                await Task.Delay(350);           // debounce: não martela o server a cada tecla
                if (mine != generation) return;  // o campo mudou de novo: essa resposta não vale
                try
                {
                    var r = await _svc.CheckHandleAsync(clean, L);
                    // The generation is checked again after the request, since a reply may arrive
                    // after newer typing.
                    if (mine == generation) State(r.Available ? "✓ " + T("ai.h.ok") : r.Reason ?? "", r.Available);
                }
                catch (ApiException e) { Console.Error.WriteLine("handle check: " + e.Message); }
            }
            _ = Check();
        };
        // grava ao tirar o foco ou no Enter
        var focus = Gtk.EventControllerFocus.New();
        focus.OnLeave += (_, _) => _ = SaveHandleAsync();
        _handle.AddController(focus);
        _handle.OnActivate += (_, _) => _ = SaveHandleAsync();
        return box;
    }

    private void State(string text, bool? good)
    {
        if (_handleState is null) return;
        _handleState.SetText(text);
        _handleState.RemoveCssClass("ory-ok");
        _handleState.RemoveCssClass("ory-error");
        // Both styles are removed first, so a null flag leaves the text neutral and a value
        // applies just one of them.
        if (good.HasValue) _handleState.AddCssClass(good.Value ? "ory-ok" : "ory-error");
    }

    private async Task HandleAsync()
    {
        try
        {
            var h = await _svc.HandlesAsync();
            _handleSaved = h.Ai ?? "";
            // Setting the saved handle fires the change handler, which finds it equal to
            // _handleSaved and clears the message instead of checking it.
            _handle?.SetText(_handleSaved);
            HandleLink();
        }
        catch (ApiException e) { Console.Error.WriteLine("handles: " + e.Message); }
    }

    private async Task SaveHandleAsync()
    {
        // Unchanged or missing field means no request, so focus loss and Enter on the same text
        // save only once.
        if (_handle is null || _handle.GetText().Trim() == _handleSaved) return;
        try
        {
            var r = await _svc.SaveHandleAsync(_handle.GetText().Trim(), L);
            // The server's returned handle replaces the typed one, and the field is set before the
            // message, because SetText clears the message through the change handler.
            if (r.Ok) { _handleSaved = r.Handle ?? ""; _handle.SetText(_handleSaved); HandleLink(); State(_handleSaved.Length > 0 ? "✓ " + T("ai.h.saved") : "", true); }
            else State(r.Reason ?? "", false);
        }
        catch (ApiException e) { Console.Error.WriteLine("handle save: " + e.Message); State(T("w.bt_save_err"), false); }
    }

    // === nome real, empresa e país/timezone ====
    private Widget Business()
    {
        var box = Gtk.Box.New(Orientation.Vertical, 0);
        box.Append(SectionHead("\uF0B1", T("w.bt_pf_business")));
        var names = Gtk.Box.New(Orientation.Horizontal, 16);
        names.SetHomogeneous(true);
        var realCol = Gtk.Box.New(Orientation.Vertical, 0);
        realCol.Append(Label(T("w.prof_label_real_name")));
        _realName = Field(_p.RealName, 80);
        SaveOnLeave(_realName, "real_name");
        _realName.OnChanged += (_, _) => UpdateSignature();
        realCol.Append(_realName);
        names.Append(realCol);
        var compCol = Gtk.Box.New(Orientation.Vertical, 0);
        compCol.Append(Label(T("w.prof_label_company")));
        _company = Field(_p.CompanyName, 120);
        SaveOnLeave(_company, "company_name");
        compCol.Append(_company);
        names.Append(compCol);
        box.Append(names);

        var bottom = Gtk.Box.New(Orientation.Horizontal, 16);
        bottom.SetHomogeneous(true);
        var countryCol = Gtk.Box.New(Orientation.Vertical, 0);
        countryCol.SetMarginTop(14);
        countryCol.Append(Label(T("w.bt_pf_country")));
        // The time zone hint stays empty until the profile has a zone or the user picks a country.
        var tzHint = Hint(string.IsNullOrEmpty(_p.Timezone) ? "" : T("ai.tz") + ": " + _p.Timezone);
        countryCol.Append(CountryPicker(tzHint));
        countryCol.Append(tzHint);
        bottom.Append(countryCol);
        // Empty filler column so the homogeneous row gives the country picker half the width.
        bottom.Append(Gtk.Box.New(Orientation.Vertical, 0));
        box.Append(bottom);
        return Card(box, "ory-dash-card");
    }

    private Widget CountryPicker(Gtk.Label tzHint)
    {
        // The stored country may be a code, a name in the current language or the Portuguese name;
        // any of them, ignoring case, selects the matching entry.
        Country? current = AiProfileService.Countries.FirstOrDefault(
            c => c.Code.Equals(_p.Country ?? "", StringComparison.OrdinalIgnoreCase)
              || c.Name(L).Equals(_p.Country ?? "", StringComparison.OrdinalIgnoreCase)
              || c.Pt.Equals(_p.Country ?? "", StringComparison.OrdinalIgnoreCase));
        var slot = Gtk.Box.New(Orientation.Horizontal, 0);
        var name = Gtk.Label.New("");
        name.SetHexpand(true);
        name.SetXalign(0);
        // Local Paint redraws the button face: flag plus localized name, or the pick prompt when
        // no country is set.
        void Paint(Country? c)
        {
            while (slot.GetFirstChild() is { } old) slot.Remove(old);
            if (c is not null) slot.Append(Flag(c.Code));
            name.SetText(c?.Name(L) ?? T("ai.cty.pick"));
        }
        Paint(current);
        var row = Gtk.Box.New(Orientation.Horizontal, 10);
        row.Append(slot);
        row.Append(name);
        row.Append(Ui.Fa("\uF0D7", 11));
        var button = Gtk.MenuButton.New(); // popover com busca
        button.SetChild(row);
        button.AddCssClass("ory-ai-select");
        button.SetTooltipText(T("w.bt_pf_country"));
        var search = Gtk.SearchEntry.New();
        search.SetPlaceholderText(T("ai.cty.search"));
        var list = Gtk.ListBox.New();
        list.SetSelectionMode(SelectionMode.None);
        list.SetActivateOnSingleClick(true); // um toque já escolhe
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetMinContentHeight(320);
        scroll.SetMaxContentHeight(320);
        scroll.SetChild(list);
        var pop = Gtk.Box.New(Orientation.Vertical, 8);
        pop.SetSizeRequest(340, -1);
        pop.Append(search);
        pop.Append(scroll);
        var popover = Gtk.Popover.New();
        popover.SetChild(pop);
        button.SetPopover(popover);

        List<Country> shown = [];
        void Refill()
        {
            while (list.GetFirstChild() is { } old) list.Remove(old);
            // The list is rebuilt from the search result each time; shown keeps the same order as
            // the rows, which row activation and Enter rely on.
            shown = AiProfileService.Search(search.GetText(), L).ToList();
            if (current is not null && search.GetText().Length == 0)  // país atual no topo
                shown = [current, .. shown.Where(c => c != current)];
            foreach (var c in shown)
            {
                var row = Gtk.Box.New(Orientation.Horizontal, 10);
                Ui.Margins(row, 6, 8, 6, 8);
                row.Append(Flag(c.Code));
                row.Append(Gtk.Label.New(c.Name(L)));
                list.Append(row);
            }
        }
        async Task Pick(Country c)
        {
            popover.Popdown();
            // Country first; on failure nothing changes. The time zone is a second save, and the
            // hint only changes if it also succeeds.
            if (!await SaveAsync("pais", c.Code)) return;
            current = c;
            Paint(c);
            if (c.Tz.Length > 0 && await SaveAsync("timezone", c.Tz))
                tzHint.SetText(T("ai.tz") + ": " + c.Tz);
        }
        search.OnSearchChanged += (_, _) => Refill();
        // Enter in the search box picks the first row shown, if any.
        search.OnActivate += (_, _) => { if (shown.Count > 0) _ = Pick(shown[0]); };
        list.OnRowActivated += (__, e) =>
        {
            var i = e.Row.GetIndex();
            // The row index maps straight into shown because rows were appended in that order.
            if (i >= 0 && i < shown.Count) _ = Pick(shown[i]);
        };
        // Ao abrir, a busca volta vazia e a lista é refeita.
        popover.OnShow += (_, _) =>
        {
            // Clearing the search on every opening shows the full list with the current country
            // first.
            search.SetText("");
            Refill();
            search.GrabFocus();
        };
        return button;
    }

    // === estilo de comunicação: dois grupos de chips + switch =============================
    private Widget Style()
    {
        var box = Gtk.Box.New(Orientation.Vertical, 0);
        box.Append(SectionHead("\uF086", T("w.prof_section_comm_style")));
        var row = Gtk.Box.New(Orientation.Horizontal, 16);
        row.SetHomogeneous(true);
        var left = Gtk.Box.New(Orientation.Vertical, 0);
        left.Append(Label(T("")));
        left.Append(Chips([("formal", T("w.bt_pf_t_formal")), ("friendly", T("w.bt_pf_t_friendly")),
                           ("casual", T("w.bt_pf_t_casual")), ("persuasive", T("w.bt_pf_t_persuasive"))],
            v => v == (_p.Tone ?? "friendly"), v => SaveAsync("tone_of_voice", v)));
        row.Append(left);
        var right = Gtk.Box.New(Orientation.Vertical, 0);
        right.Append(Label(T("w.bt_pf_style")));
        right.Append(Chips([("short", T("ai.st.short")), ("conversational", T("ai.st.dialog")), ("detailed", T("ai.st.full"))],
            v => v == (_p.MessageStyle ?? "conversational"), v => SaveAsync("message_style", v)));
        row.Append(right);
        box.Append(row);

        var lower = Gtk.Box.New(Orientation.Horizontal, 16);
        lower.SetHomogeneous(true);
        lower.SetMarginTop(16);
        lower.Append(SwitchRow(T("w.bt_pf_emojis"), T("w.bt_pf_emojis_hint"), "use_emojis", _p.UseEmojis == true));
        // Empty filler so the emoji switch takes half the row, like the columns above.
        lower.Append(Gtk.Box.New(Orientation.Vertical, 0));
        box.Append(lower);
        return Card(box, "ory-dash-card");
    }

    // === idiomas: chips ========================================
    private Widget Languages()
    {
        var box = Gtk.Box.New(Orientation.Vertical, 0);
        box.Append(SectionHead("\uF1AB", T("w.bt_pf_langs")));
        // Stored languages are a comma list; empty parts and spaces around codes are dropped.
        var active = (_p.Languages ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        var wrap = Wrap.New();
        wrap.SetChildSpacing(8);
        wrap.SetLineSpacing(8);
        var chips = new List<(Gtk.Button b, string code)>();
        foreach (var (code, flag, label) in AiProfileService.Languages)
        {
            var content = Gtk.Box.New(Orientation.Horizontal, 5);
            if (flag.Length > 0) content.Append(Flag(flag));
            content.Append(Gtk.Label.New(label));
            var b = Chip(content, active.Contains(code));
            b.SetTooltipText(label);
            chips.Add((b, code));
            b.OnClicked += async (_, _) =>
            {
                // The click works on a copy, so a failed save leaves active and the chips as they
                // were.
                var next = new HashSet<string>(active);
                if (!next.Remove(code)) next.Add(code);
                // Removing the last language is refused without a request, so at least one stays
                // on.
                if (next.Count == 0) return;  // ao menos um idioma
                // The saved list follows the catalog order of AiProfileService.Languages, not the
                // click order; if A comes before B in the catalog and B is on, adding A saves
                // "A,B".
                var value = string.Join(",", AiProfileService.Languages.Select(l => l.Code).Where(next.Contains));
                if (!await SaveAsync("idioma_principal", value)) return;
                active = next;
                _p = _p with { Languages = value };
                foreach (var (cb, cv) in chips) Paint(cb, active.Contains(cv));
                // Voices are reloaded because the first language of the list decides which native
                // voices are offered.
                _ = VoicesAsync(); // idioma novo pode trazer outras vozes nativas
            };
            wrap.Append(b);
        }
        box.Append(wrap);
        box.Append(Hint(T("w.bt_pf_langs_hint")));
        return Card(box, "ory-dash-card");
    }

    // === as três caixas de texto longas, com ditado e texto gerado pela IA ====
    private Widget LongText(string glyph, string title, string field, string kind, string value, string hint)
    {
        var box = Gtk.Box.New(Orientation.Vertical, 10);
        box.Append(SectionHead(glyph, title));

        var view = Gtk.TextView.New();
        view.SetWrapMode(WrapMode.WordChar);
        view.AddCssClass("ory-ai-area");
        view.GetBuffer().SetText(value ?? "", -1);
        string TextOf()
        {
            var buffer = view.GetBuffer();
            buffer.GetBounds(out var start, out var end);
            return buffer.GetText(start, end, false);
        }
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The rules box starts taller, 230 px against 200 px for the other texts.
        scroll.SetMinContentHeight(kind == "rules" ? 230 : 200);
        scroll.SetChild(view);
        scroll.AddCssClass("ory-ai-areabox");

        var overlay = Gtk.Overlay.New();
        overlay.SetChild(scroll);
        var inviteKey = "ai.invite." + kind;
        Gtk.Box? invite = null;
        if (Strings.Has(L, inviteKey)) // o convite só aparece onde há texto para este tipo
        {
            invite = Gtk.Box.New(Orientation.Vertical, 10);
            invite.SetHalign(Align.Center);
            invite.SetValign(Align.Center);
            // The invite ignores pointer input so clicks pass through to the text view underneath.
            invite.SetCanTarget(false);
            var glyphIcon = Ui.Fa(glyph, 20);
            glyphIcon.AddCssClass("ory-ai-blue");
            invite.Append(glyphIcon);
            var inviteLabel = Gtk.Label.New("");
            var parts = System.Text.RegularExpressions.Regex.Split(
                Strings.Get(L, inviteKey).Replace("{n}", string.IsNullOrEmpty(_p.AiName) ? "Telronex" : _p.AiName), "(<b>.*?</b>)");
            // Every piece is escaped; for bold pieces only the inner text is escaped and the tags
            // are put back, so no other markup from the template reaches the label.
            inviteLabel.SetMarkup(string.Concat(parts.Select(p => p.StartsWith("<b>", StringComparison.Ordinal)
                ? "<b>" + GLib.Functions.MarkupEscapeText(p[3..^4], -1) + "</b>"
                : GLib.Functions.MarkupEscapeText(p, -1))));
            inviteLabel.SetWrap(true);
            inviteLabel.SetJustify(Justification.Center);
            inviteLabel.SetMaxWidthChars(54);
            inviteLabel.AddCssClass("ory-ai-invite");
            invite.Append(inviteLabel);
            // The invite only shows over an empty or blank initial value.
            invite.SetVisible(string.IsNullOrWhiteSpace(value));
            overlay.AddOverlay(invite);
        }
        box.Append(overlay);

        var saved = (value ?? "").Trim();
        async Task Save()
        {
            var v = TextOf().Trim();
            if (v == saved) return; // igual ao gravado: não chama a rede à toa
            if (await SaveAsync(field, v)) saved = v;
        }
        var focus = Gtk.EventControllerFocus.New();
        // Focus hides the invite; leaving shows it again only when the buffer is truly empty, so
        // spaces alone keep it hidden.
        focus.OnEnter += (_, _) => invite?.SetVisible(false);
        focus.OnLeave += (_, _) =>
        {
            invite?.SetVisible(TextOf().Length == 0);
            _ = Save();
        };
        view.AddController(focus);

        var tools = Gtk.Box.New(Orientation.Horizontal, 8);
        // sem tooltip: o nome do botão já é a dica
        var mic = AiButton("\uF130", T("aix.fld.mic"), false);
        // Dictated text is added on a new line after the trimmed current text, cut to 1000
        // characters, and saved at once.
        new DictateButton(mic, T("aix.fld.mic"), T("aix.fld.rec"), T("aix.fld.tr"), T("aix.fld.micerr"), T("aix.fld.trerr"),
                          wav => Telronex.Core.Voice.Dictation.TranscribeTextAsync(Services.Api, wav), text =>
        {
            var joined = TextOf().Trim();
            var next = joined.Length > 0 ? joined + "\n" + text : text;
            view.GetBuffer().SetText(next.Length > 1000 ? next[..1000] : next, -1);
            invite?.SetVisible(false);
            _ = Save();
        }, Toast);
        tools.Append(mic);

        var gen = AiButton("\uE2CA", T("ai.fld.gen"), true);
        gen.SetTooltipText(T("ai.fld.gen") + " - " + title); // cada gerar é de um campo; a dica diz qual
        // Relies on AiButton building a box whose last child is the label, so the text can change
        // to the thinking message during generation.
        var genLabel = (Gtk.Label)((Gtk.Box)gen.GetChild()!).GetLastChild()!;
        gen.OnClicked += async (_, _) =>
        {
            gen.SetSensitive(false);
            genLabel.SetText(T("ai.fld.think"));
            try
            {
                // The company name is sent as context, or the real name when the company field is
                // blank.
                var context = string.IsNullOrWhiteSpace(_company?.GetText()) ? _realName?.GetText() ?? "" : _company!.GetText();
                var text = await _svc.ImproveAsync(kind, TextOf(), _name?.GetText() ?? "", context, L);
                // An empty reply is treated as a failure so the field keeps its text and the error
                // toast shows.
                if (text.Length == 0) throw new ApiException(null, "empty", null, null); // vazio não apaga o campo
                view.GetBuffer().SetText(text.Length > 1000 ? text[..1000] : text, -1);
                invite?.SetVisible(false);
                // The generated text is saved like typed text, after the same 1000-character cut.
                await Save();
            }
            catch (ApiException e)
            {
                Console.Error.WriteLine("improve " + kind + ": " + e.Message);
                Toast(T("ai.fld.generr"));
            }
            finally
            {
                genLabel.SetText(T("ai.fld.gen"));
                gen.SetSensitive(true);
            }
        };
        tools.Append(gen);
        var count = Ui.Label("", "ory-ai-count");
        count.SetHexpand(true);
        count.SetXalign(1);
        void UpdateCount() => count.SetText($"{TextOf().Length} / 1000");
        UpdateCount();
        view.GetBuffer().OnChanged += (_, _) =>
        {
            var text = TextOf();
            // Text over 1000 characters is cut; SetText fires this handler again with the shorter
            // text, which then only updates the counter.
            if (text.Length > 1000)
                view.GetBuffer().SetText(text[..1000], -1);
            UpdateCount();
        };
        tools.Append(count);
        box.Append(tools);
        box.Append(Hint(hint));
        return Card(box, "ory-dash-card");
    }

    private static Gtk.Button AiButton(string glyph, string text, bool primary)
    {
        var content = Gtk.Box.New(Orientation.Horizontal, 7);
        content.Append(Ui.Fa(glyph, 12));
        content.Append(Gtk.Label.New(text));
        var b = Gtk.Button.New();
        b.SetChild(content);
        b.AddCssClass("ory-ai-btn");
        if (primary) b.AddCssClass("primary");
        return b;
    }

    // === voz: responder por áudio + vozes nativas + clone ===
    private Widget Voice()
    {
        var box = Gtk.Box.New(Orientation.Vertical, 0);
        box.Append(SectionHead("\uF130", T("w.prof_section_voice_config")));
        var pick = Gtk.Box.New(Orientation.Vertical, 10);
        pick.SetMarginTop(12);
        // Voice choice is only visible with spoken replies on; the switch callback updates it and
        // the test panel together.
        pick.SetVisible(_p.AudioReplies == true); // a escolha de voz só aparece com o áudio ligado
        box.Append(SwitchRow(T("w.bt_pf_audio"), T("w.bt_pf_audio_hint"), "audio_ativo", _p.AudioReplies == true, on =>
        {
            pick.SetVisible(on);
            _try.VoiceReplies = on;
        }));
        var toggleContent = Gtk.Box.New(Orientation.Horizontal, 8);
        toggleContent.Append(Ui.Fa("\uF001", 12));
        toggleContent.Append(Gtk.Label.New(T("w.bt_pf_voice_pick")));
        var chevron = Ui.Fa("\uF078", 10);
        toggleContent.Append(chevron);
        var toggle = Gtk.Button.New();
        toggle.SetChild(toggleContent);
        toggle.AddCssClass("flat");
        toggle.AddCssClass("ory-ai-voicetoggle");
        toggle.SetHalign(Align.Start);
        pick.Append(toggle);
        var list = Gtk.Box.New(Orientation.Vertical, 10);
        // The voice list starts closed; the toggle button opens it and flips the chevron.
        list.SetVisible(false); // fechada por padrão: o botão abre
        _voiceCurrent = Ui.Label("", "ory-ai-hint");
        list.Append(_voiceCurrent);
        _voices = Gtk.Box.New(Orientation.Vertical, 8);
        list.Append(_voices);
        // After a clone is created its id becomes the current voice and its name is kept for the
        // current line until the list knows it.
        list.Append(new AiProfileClone(_extras, Toast, (id, name) => { _p = _p with { VoiceId = id }; _cloneName = name; _ = VoicesAsync(); }).Widget);
        pick.Append(list);
        toggle.OnClicked += (_, _) =>
        {
            var open = !list.GetVisible();
            list.SetVisible(open); // o conteúdo abre e fecha junto com o chevron virado
            chevron.SetMarkup(Ui.FaMarkup(open ? "\uF077" : "\uF078", 10));
        };
        box.Append(pick);
        _ = VoicesAsync();
        return Card(box, "ory-dash-card");
    }

    // As vozes nativas do idioma principal, filtradas pelo gênero; a atual fica marcada.
    private async Task VoicesAsync()
    {
        // Does nothing until Voice has built the list widgets, which covers calls from chips built
        // earlier on the page.
        if (_voices is null || _voiceCurrent is null) return;
        // Only the first language is used for the voice list; with no languages stored pt-BR is
        // assumed.
        var langs = (_p.Languages ?? "pt-BR").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<NativeVoice> all;
        try { all = await _svc.NativeVoicesAsync(AiProfileService.NativeVoiceLang(langs.FirstOrDefault() ?? "pt-BR")); }
        catch (ApiException e) { Console.Error.WriteLine("voices: " + e.Message); return; }
        var g = (_p.Gender ?? "").ToLowerInvariant();
        // Male or female keeps voices of that gender, counting voices without a gender as female;
        // any other gender keeps all voices with female ones first.
        var shown = g is "male" or "female" // neutro: todas
            ? all.Where(v => (v.Gender ?? "female").Equals(g, StringComparison.OrdinalIgnoreCase)).ToList()
            : [.. all.OrderBy(v => v.Gender == "female" ? 0 : 1)]; // neutro: vozes femininas na frente
        // If the filter leaves nothing, every voice is shown so the list is never empty.
        if (shown.Count == 0) shown = all;

        var multi = langs.Length > 1;
        string CurrentLine()
        {
            var prefix = multi ? T("ai.vp.multi") + " · " : "";
            // Current voice name comes from the native list, then the cloned name, then a dash
            // when no voice is set, or the own-voice label for an id the list does not have.
            var current = all.FirstOrDefault(v => v.VoiceId == _p.VoiceId)?.Name ?? _cloneName ?? (string.IsNullOrEmpty(_p.VoiceId) ? "-" : T("aix.vc.mine"));
            return prefix + T("ai.vp.current") + ": " + current;
        }
        _voiceCurrent.SetText(CurrentLine());
        while (_voices.GetFirstChild() is { } old) _voices.Remove(old);
        var wrap = Wrap.New();
        wrap.SetChildSpacing(10);
        wrap.SetLineSpacing(10);
        var cards = new List<(Gtk.Button outer, string id)>(); // a borda fica no de fora

        foreach (var v in shown)
        {
            var card = Gtk.Box.New(Orientation.Vertical, 8);
            card.SetSizeRequest(190, -1);
            card.Append(Ui.Label(v.Name ?? v.VoiceId, "ory-ai-vname"));
            card.Append(Ui.Label(v.Label ?? "", "ory-ai-hint"));
            var test = AiButton("\uF3C9", T("ai.vp.test"), false);
            // Testing a voice does not select it; the test button handles its own click inside the
            // card.
            test.OnClicked += async (_, _) => await TestVoiceAsync(v.VoiceId, test);
            card.Append(test);
            var cb = Gtk.Button.New(); // cartão selecionável
            cb.SetChild(card);
            cb.AddCssClass("ory-ai-vcard");
            if (v.VoiceId == _p.VoiceId) cb.AddCssClass("on");
            cb.SetTooltipText(v.Name ?? v.VoiceId);
            cards.Add((cb, v.VoiceId));
            cb.OnClicked += async (_, _) =>
            {
                // The card only lights up and the current line only changes after the voice id was
                // saved.
                if (!await SaveAsync("voz_id", v.VoiceId)) return;
                _p = _p with { VoiceId = v.VoiceId };
                _voiceCurrent.SetText(CurrentLine());
                foreach (var (outer, id) in cards) Paint(outer, id == v.VoiceId);
            };
            wrap.Append(cb);
        }
        _voices.Append(wrap);
    }

    private async Task TestVoiceAsync(string voiceId, Gtk.Button button)
    {
        // The button stays disabled while the sample is fetched, so one click plays one sample.
        button.SetSensitive(false);
        try
        {
            var audio = await _svc.VoiceTestAsync(voiceId, L);
            _player?.Pause(); // um de cada vez - duas vozes juntas é só barulho
            // The sample bytes are played as an mp3 media file that replaces the previous player.
            _player = AudioFiles.Media(audio, ".mp3");
            _player.Play();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("voice test: " + e.Message);
            Toast(T("w.bt_save_err"));
        }
        finally { button.SetSensitive(true); }
    }

    /// <summary>
    /// Single write path for every control: strings and booleans convert to JsonNode, and the bool
    /// result is what each caller uses to decide whether to commit its local state.
    /// </summary>
    private async Task<bool> SaveAsync(string field, JsonNode? value)
    {
        try
        {
            await _svc.SetAsync(field, value);
            Toast(T("w.bt_saved") + " ✓");
            // The test panel is told after each successful save so it can work with the new
            // settings.
            _try.SettingsChanged();
            return true;
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("save " + field + ": " + e.Message);
            Toast(T("w.bt_save_err"));
            return false;
        }
    }

    private void Toast(string text)
    {
        var toast = Adw.Toast.New(text);
        // Toasts close after two seconds.
        toast.SetTimeout(2);
        _toasts.AddToast(toast);
    }
}
