/*
 * Builds and runs the GTK pane for one conversation. It has a header with an editable name, a
 * channel identifier and card, brain, delete and close buttons; a per-number AI switch with an
 * instructions editor; the message thread; and a composer. The constructor assembles the widgets
 * in display order, starts a visible first load and the rule load, then a repeating 2-second timer
 * that reloads silently. Stop must run before the pane is dropped, so that the timer and any audio
 * end. A reload rebuilds the thread only when a fingerprint of the messages changes, so a bubble
 * added after a send stays until the server's copy changes that fingerprint. Server calls go
 * through the CRM client, and an ApiException mostly becomes a toast or a reverted widget state.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Adw;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Crm;
using Telronex.Core.Panel;

namespace Telronex.Linux.Views;

/// <summary>Aperçu d'une conversation : en-tête (nom modifiable, identifiant du canal, fiche,
/// règle IA, suppression), fil des messages avec médias rafraîchi en silence, et zone de saisie
/// avec pièces jointes.</summary>
internal sealed class ConvPane
{
  private readonly CrmA _crm;
  private readonly ToastOverlay _toasts;
  private readonly Action<string, string> _openPage;
  private readonly ConvItem _it;
  private readonly Action _closed;
  private readonly Action<string> _renamed;
  private readonly string _phone;
  private readonly string _digits;
  /// <summary>
  /// Target of the identifier button; null leaves the click doing nothing, which SetIdent chooses
  /// for most non-phone channels.
  /// </summary>
  private string _identUri;
  /// <summary>
  /// GLib source id of the refresh timer; 0 means none, so Stop can run more than once without
  /// removing a stale id.
  /// </summary>
  private uint _timer;
  private string _name;
  /// <summary>
  /// Last AI rule known for this number, or null if none exists or it has not loaded yet; the save
  /// calls receive it and replace it with the server's answer when that is non-null.
  /// </summary>
  private BrainRule _rule;
  /// <summary>
  /// One-shot flags: the server's display number and the web visitor profile are each applied to
  /// the header at most once, so later silent reloads do not append or overwrite again.
  /// </summary>
  private bool _numSet;
  private bool _visSet;
  /// <summary>
  /// Set while code changes the switch itself, so OnStateSet can tell a programmatic change from an
  /// operator's toggle and avoid saving it back.
  /// </summary>
  private bool _filling;

  public Widget Widget => _root;
  private readonly Box _root = Box.New(Orientation.Vertical, 0);
  private readonly Box _nameRow = Box.New(Orientation.Horizontal, 6);
  private readonly Button _ident = Button.New();
  private readonly Label _identText = Label.New("");
  private readonly Box _aiRow = Box.New(Orientation.Horizontal, 12);
  private readonly Switch _aiToggle = Switch.New();
  private readonly Label _aiOk = Label.New("✓");
  private readonly Box _brainRow = Box.New(Orientation.Vertical, 6);
  // Remplacée par la zone de texte créée dans BrainRow.
  private TextView _brainText = TextView.New();
  private readonly Box _msgs = Box.New(Orientation.Vertical, 2);
  private readonly ScrolledWindow _scroll = ScrolledWindow.New();
  private readonly Entry _input = Entry.New();
  private readonly Label _hint = Label.New("");
  /// <summary>
  /// Fingerprint of the last rendered thread; it starts empty, so the first successful load always
  /// renders.
  /// </summary>
  private string _last = "";
  /// <summary>
  /// Audio player kept in a field so a new clip or Stop can halt the one already playing.
  /// </summary>
  private MediaFile _player;

  /// <param name="openPage">page + queue → routeur du panneau.</param>
  /// <param name="closed">conversation fermée ou supprimée.</param>
  /// <param name="renamed">nouveau nom → rafraîchir fil et tête.</param>
  public ConvPane(CrmA crm, ToastOverlay toasts, Action<string, string> openPage, ConvItem it,
    Action closed, Action<string> renamed)
  {
    _crm = crm; _toasts = toasts; _openPage = openPage; _it = it; _closed = closed;
    _renamed = renamed;
    _phone = it.PhoneRaw ?? "";
    _name = it.Name ?? "";
    // Digits of the raw id drive visibility: with none, the AI row and the brain button stay
    // hidden.
    _digits = CrmFormat.Digits(_phone);

    _root.AddCssClass("ory-aa-pane");
    _root.SetVexpand(true);
    _root.SetOverflow(Overflow.Hidden);
    // Header and rows are appended before the scroller and composer, which fixes the top-to-bottom
    // order on screen.
    _root.Append(Header());
    AiRow();
    _root.Append(_aiRow);
    BrainRow();
    _root.Append(_brainRow);

    _msgs.AddCssClass("ory-aa-msgs");
    _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
    _scroll.SetVexpand(true);
    _scroll.SetChild(_msgs);
    _root.Append(_scroll);
    _root.Append(Composer());
    // Placeholder shown until the first load clears _msgs; if that load fails after its retries, a
    // retry box replaces it.
    var loading = ActivityAUi.Label(ActivityAUi.T("act.conv.load_conv"), "ory-aa-tiny");
    loading.SetXalign(0.5f);
    loading.SetMarginTop(40);
    _msgs.Append(loading);
    // Non-silent load, so its result scrolls to the newest message whatever the scroll position;
    // the rule load runs alongside and is not awaited.
    _ = LoadAsync(silent: false);
    LoadRuleAsync();
    // Rafraîchissement silencieux toutes les 2 s ; le routeur appelle Stop() en quittant la page.
    _timer = GLib.Functions.TimeoutAdd(0, 2000, () => { _ = LoadAsync(silent: true); return true; });
  }

  /// <summary>Coupe le rafraîchissement et tout son en cours.</summary>
  public void Stop()
  {
    // GLib.Functions.SourceRemove on the stored id ends the repeating callback; resetting to 0
    // keeps a second Stop from removing it again.
    if (_timer != 0) GLib.Functions.SourceRemove(_timer);
    _timer = 0;
    _player?.SetPlaying(false);
    _player = null;
  }

  private void Toast(string text) => ActivityAUi.Toast(_toasts, text);
  private string Channel => CrmFormat.ChannelOf(_phone);

  private static void Clear(Box b)
  {
    // Re-reads the first child after each removal, so the loop ends exactly when the box is empty
    // and never walks a list it is changing.
    for (var c = b.GetFirstChild(); c != null; c = b.GetFirstChild()) b.Remove(c);
  }

  private Widget Header()
  {
    var wrap = Box.New(Orientation.Horizontal, 8);
    wrap.AddCssClass("ory-aa-pane-h");
    var who = Box.New(Orientation.Vertical, 2);
    who.SetHexpand(true);
    NameRow();
    who.Append(_nameRow);
    var line = Box.New(Orientation.Horizontal, 6);
    // Pastille d'origine — pictogramme du canal seul.
    var kind = ActivityAUi.Icon(CrmWords.ChannelIcon(Channel == "ext" ? "extension" : Channel), 12);
    kind.AddCssClass("ory-aa-tiny");
    line.Append(kind);
    _identText.SetEllipsize(Pango.EllipsizeMode.End);
    _identText.SetXalign(0);
    _ident.SetChild(_identText);
    _ident.AddCssClass("ory-aa-ident");
    // SetIdent may later swap the uri, so the click reads the field at click time rather than
    // capturing a value.
    _ident.OnClicked += (_, _) => { if (_identUri != null) ActivityAUi.Launch(_ident, _identUri); };
    line.Append(_ident);
    who.Append(line);
    // Identifiant provisoire ; le numéro remonté par le serveur le corrige au chargement du fil.
    SetIdent();
    wrap.Append(who);

    var card = Square("\uF2B9", ActivityAUi.T("act.conv.open_card"));
    card.OnClicked += async (_, _) => await OpenCardAsync(card);
    wrap.Append(card);
    CardTitleAsync(card);
    // The brain button needs a number with digits, an id not ending in "@lid", and the whatsapp or
    // voice channel; every other conversation gets no button.
    if (_digits.Length > 0 && !_phone.EndsWith("@lid", StringComparison.Ordinal) &&
        (Channel == "whatsapp" || Channel == "voice"))
    {
      var brainBtn = Square("\uF2DB", "Brain");
      brainBtn.OnClicked += (_, _) => OpenBrain();
      wrap.Append(brainBtn);
    }
    var del = Square("\uF1F8", ActivityAUi.T("act.conv.del_tt"), "danger");
    del.OnClicked += async (_, _) => await DeleteAsync();
    wrap.Append(del);
    var close = Square("\uF00D", ActivityAUi.T("act.conv.close"), "muted");
    // Stop runs before the callback, so the timer cannot reload a pane the router has already
    // discarded.
    close.OnClicked += (_, _) => { Stop(); _closed(); };
    wrap.Append(close);
    return wrap;
  }

  /// <summary>Carré de l'en-tête : pastille sombre à coins doux (nav-icon d'Telronex).</summary>
  private static Button Square(string glyph, string name, string tone = "")
  {
    var b = Button.New();
    b.SetChild(Ui.Fa(glyph, 14));
    b.AddCssClass("ory-aa-sq");
    if (tone != "") b.AddCssClass(tone);
    b.SetTooltipText(name);
    b.SetValign(Align.Center);
    return b;
  }

  /// <summary>Ligne nom + crayon.</summary>
  private void NameRow()
  {
    // Clears and rebuilds the row from _name; EditName and every save outcome call it to return to
    // label mode.
    Clear(_nameRow);
    var label = ActivityAUi.Label(_name, "ory-aa-pane-name");
    label.SetEllipsize(Pango.EllipsizeMode.End);
    _nameRow.Append(label);
    var pen = Button.New();
    pen.SetChild(Ui.Fa("\uF303", 11));
    pen.AddCssClass("ory-aa-pen");
    pen.SetTooltipText(ActivityAUi.T("act.conv.edit"));
    pen.OnClicked += (_, _) => EditName();
    _nameRow.Append(pen);
  }

  /// <summary>Champ nu — Entrée ou perte du champ = enregistrer, Échap = annuler.</summary>
  private void EditName()
  {
    Clear(_nameRow);
    var cur = _name;
    var f = ActivityAUi.Field(ActivityAUi.T("act.conv.name"),
      Regex.IsMatch(cur, @"^\+?\d[\d .]*$") ? "" : cur);
    f.SetMaxLength(120);
    f.SetSizeRequest(200, -1);
    _nameRow.Append(f);
    // Enter, the cancel key and focus loss can each fire, and Enter then focus loss is a common
    // pair; done lets only the first call act, so the rename runs once.
    var done = false;
    async Task Save(bool save)
    {
      if (done) return;
      done = true;
      var t = f.GetText().Trim();
      // An empty, unchanged or cancelled edit only restores the label. Otherwise the new name
      // shows at once and reverts to cur if the server says no or throws.
      if (!save || t.Length == 0 || t == cur) { NameRow(); return; }
      _name = t;
      NameRow();   // affichage optimiste — corrigé si le serveur refuse
      try
      {
        if (await _crm.RenameAsync(_phone, t))
        {
          _renamed(t);
          Toast(ActivityAUi.T("act.conv.name_saved"));
        }
        else { _name = cur; NameRow(); }
      }
      catch (ApiException) { _name = cur; NameRow(); }
    }
    f.OnActivate += async (_, _) => await Save(true);
    var keys = EventControllerKey.New();
    // Only that one key value is handled, by calling the non-saving path and consuming the event;
    // any other key returns false and reaches the entry normally.
    keys.OnKeyPressed += (_, e) => { if (e.Keyval != 65307) return false; _ = Save(false); return true; };
    f.AddController(keys);
    var focus = EventControllerFocus.New();
    // Quitter le champ enregistre ; seul Échap retrouve cur.
    focus.OnLeave += async (_, _) => await Save(true);
    f.AddController(focus);
    f.GrabFocus();
  }

  private void SetIdent(string displayFromServer = null)
  {
    // Server value first, otherwise the item's display number; digits only, so "+33 6 12" gives
    // "+33612", with a wa.me link, unless the channel switch below overrides them.
    var num = CrmFormat.Digits(displayFromServer ?? _it.PhoneDisplay);
    var text = num.Length > 0 ? "+" + num : "";
    var uri = num.Length > 0 ? "https://wa.me/" + num : null;
    switch (Channel)
    {
      case "web": text = ActivityAUi.T("act.conv.visitor"); uri = null; break;
      case "telegram":
        // Skips a three-character prefix such as "ig:"; an all-digit remainder is an opaque id and
        // shows the network name, anything else is shown as a "@handle".
        var tg = _phone[3..];
        text = tg.All(char.IsAsciiDigit) ? "Telegram" : "@" + tg; uri = null; break;
      case "messenger": text = "Messenger"; uri = null; break;
      case "instagram":
        var ig = _phone[3..];
        text = ig.All(char.IsAsciiDigit) ? "Instagram" : "@" + ig; uri = null; break;
      // Skips the six characters of "email:" and keeps the rest as both the text and the mailto
      // target.
      case "email": text = _phone[6..]; uri = "mailto:" + text; break;
      // Unlike the other named channels, ext keeps the wa.me uri computed above; without digits
      // its text falls back to "App".
      case "ext": text = num.Length > 0 ? "+" + num : "App"; break;
      case "voice": uri = null; break;
    }
    _identText.SetText(text);
    _identUri = uri;
    _ident.SetTooltipText(uri ?? text);
  }

  /// <summary>Fiche de la main courante — liée ou lue dans les pistes (voir <see cref="CrmA.CardOfAsync"/>),
  /// sans rien créer lors de l'affichage de la page.</summary>
  private async Task CardTitleAsync(Button b)
  {
    try
    {
      // Read-only lookup, with no create flag. Only an existing card changes the tooltip, to
      // contact or lead wording, and any API error leaves the generic tooltip.
      var card = await _crm.CardOfAsync(_phone);
      if (card.Id != null)
        b.SetTooltipText(ActivityAUi.T(card.Saved ? "act.conv.open_contact" : "act.conv.open_lead"));
    }
    catch (ApiException) { }
  }

  /// <summary>Ouvre la fiche du numéro — crée la fiche s'il n'y en a pas encore. Sans coordonnées
  /// exploitables : refus explicite.</summary>
  private async Task OpenCardAsync(Button b)
  {
    try
    {
      var c = await _crm.CardOfAsync(_phone, createIfMissing: true);
      // With createIfMissing a card normally comes back. No id plus NeedsContact means the server
      // refused to create one, so the operator is told and nothing opens.
      if (c.Id == null && c.NeedsContact)
      {
        b.SetTooltipText(ActivityAUi.T("act.conv.need_contact"));
        Toast(ActivityAUi.T("act.conv.need_contact"));
        return;
      }
      // Saved cards open under contacts and the others under leads, e.g. id 42 unsaved gives
      // "/activity/leads/42"; with no id and no refusal the contacts list opens.
      _openPage("activity", c.Id is long id
        ? $"/activity/{(c.Saved ? "contacts" : "leads")}/{id}"
        : "/activity/contacts");
    }
    catch (ApiException) { Toast(ActivityAUi.T("act.lead.save_err")); }
  }

  /// <summary>Effacement de toute la conversation, après confirmation.</summary>
  private async Task DeleteAsync()
  {
    // The question text has its "{n}" placeholder replaced by the current name; declining returns
    // before any server call.
    if (!await ActivityAUi.ConfirmAsync(_root,
          ActivityAUi.T("act.conv.del_q").Replace("{n}", _name),
          ActivityAUi.T("act.conv.del"), ActivityAUi.T("act.conv.del_warn"))) return;
    // On success the pane stops its timer before telling its owner it closed; on false the pane
    // stays open with an error toast.
    if (await _crm.DeleteConversationAsync(_phone))
    {
      Stop();
      Toast(ActivityAUi.T("act.conv.del_done"));
      _closed();
    }
    else Toast(ActivityAUi.T("act.lead.save_err"));
  }

  /// <summary>Règle IA du numéro — le switch s'enregistre au toucher, la coche confirme brièvement.</summary>
  private void AiRow()
  {
    _aiRow.AddCssClass("ory-aa-airow");
    var txt = Box.New(Orientation.Vertical, 0);
    txt.SetHexpand(true);
    txt.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.ai_label"), "ory-aa-strong"));
    txt.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.ai_hint"), "ory-aa-hint", true));
    _aiRow.Append(txt);
    _aiOk.AddCssClass("ory-ok");
    _aiOk.SetVisible(false);
    _aiRow.Append(_aiOk);
    _aiToggle.SetValign(Align.Center);
    _aiToggle.SetActive(true);          // aucun appel tant que la règle du serveur n'arrive pas
    _aiToggle.SetSensitive(false);
    _aiToggle.SetTooltipText(ActivityAUi.T("act.conv.ai_label"));
    _aiRow.Append(_aiToggle);
    // The AI row shows only for ids with digits and without "@lid" in any letter case;
    // LoadRuleAsync checks this same visibility and skips the fetch when it is hidden.
    _aiRow.SetVisible(_digits.Length > 0 && !_phone.Contains("@lid", StringComparison.OrdinalIgnoreCase));
    _aiToggle.OnStateSet += (sw, e) =>
    {
      if (_filling) return false;             // affichage de la règle du serveur, pas un réglage d'opératrice
      var want = e.State;
      _ = SaveAiAsync(want);
      return false;                           // laisse l'état être posé, l'appel ne fait que l'enregistrer
    };
  }

  private async Task SaveAiAsync(bool want)
  {
    _aiToggle.SetSensitive(false);
    try
    {
      // The switch is disabled for the whole call so a second toggle cannot race this one; it is
      // re-enabled after success or failure.
      var saved = await _crm.SaveRuleAsync(_rule, _digits, _name, ai: want);
      _rule = saved ?? _rule;
      _aiOk.SetVisible(true);
      GLib.Functions.TimeoutAdd(0, 1600, () => { _aiOk.SetVisible(false); return false; });
    }
    catch (ApiException)
    {
      // Puts the switch back to its previous position under _filling, so the revert does not
      // trigger another save.
      _filling = true; _aiToggle.SetActive(!want); _filling = false;
      Toast(ActivityAUi.T("act.lead.save_err"));
    }
    _aiToggle.SetSensitive(true);
  }

  private async Task LoadRuleAsync()
  {
    // Hidden row means no rule to show; the switch then stays disabled and on.
    if (!_aiRow.GetVisible()) return;
    try
    {
      var rule = await _crm.RuleOfAsync(_digits);
      _rule = rule;
      _filling = true;
      // A missing rule or one with AiEnabled null counts as enabled, and only an explicit false
      // turns the switch off.
      _aiToggle.SetActive(!(_rule != null && _rule.AiEnabled == false));
      _filling = false;
    }
    catch (ApiException) { }
    _aiToggle.SetSensitive(true);
  }

  /// <summary>Mode d'emploi IA du numéro.</summary>
  private void BrainRow()
  {
    _brainRow.AddCssClass("ory-aa-airow");
    _brainRow.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.brain"), "ory-aa-strong"));
    // The area helper returns both the frame to insert and the inner TextView, which replaces the
    // placeholder field so OpenBrain and save read the visible one.
    var (frame, text) = ActivityAUi.Area("", 88, ActivityAUi.T("act.conv.brain_ph"));
    _brainText = text;
    _brainRow.Append(frame);
    var btns = Box.New(Orientation.Horizontal, 8);
    btns.SetHalign(Align.End);
    var cancel = ActivityAUi.Btn(ActivityAUi.T("act.conv.cancel"), null, "ghost");
    cancel.OnClicked += (_, _) => _brainRow.SetVisible(false);
    var save = ActivityAUi.Btn(ActivityAUi.T("act.conv.save"), null, "primary");
    save.OnClicked += async (_, _) =>
    {
      // Button disabled during the call to avoid double saves. The row closes only on success, so
      // typed text survives a failed save.
      save.SetSensitive(false);
      try
      {
        // Sans règle existante l'IA est activée ; sinon seul le texte change.
        var r = await _crm.SaveRuleAsync(_rule, _digits, _name,
          ai: _rule == null ? true : null,
          instructions: ActivityAUi.Text(_brainText).Trim());
        _rule = r ?? _rule;
        _brainRow.SetVisible(false);
        Toast(ActivityAUi.T("act.conv.saved"));
      }
      catch (ApiException) { Toast(ActivityAUi.T("act.lead.save_err")); }
      save.SetSensitive(true);
    };
    btns.Append(cancel);
    btns.Append(save);
    _brainRow.Append(btns);
    _brainRow.SetVisible(false);
  }

  private void OpenBrain()
  {
    // Loads the current rule's instructions each time the editor opens, so text left unsaved after
    // a cancel is dropped.
    _brainText.GetBuffer().SetText(_rule?.Instructions ?? "", -1);
    _brainRow.SetVisible(true);
    _brainText.GrabFocus();
  }

  /// <summary>Charge le fil — bulles chronologiques, séparateurs de jour, médias inline.</summary>
  private async Task LoadAsync(bool silent, int tries = 0)
  {
    try
    {
      // ConversationAsync drives header fixes and the thread; an error that is not a sign-out is
      // retried, and a sign-out stops the timer.
      var c = await _crm.ConversationAsync(_phone);
      // Le serveur peut remonter un vrai numéro après l'ouverture : l'en-tête est corrigé une
      // fois, sauf pour les identifiants préfixés d'un canal (« xx: »).
      if (!string.IsNullOrEmpty(c.PhoneDisplay) && !_numSet &&
          !Regex.IsMatch(_phone, @"^[a-z]+:", RegexOptions.IgnoreCase))
      {
        // PhoneDisplay applies only to ids without a letters-then-colon prefix, e.g. not "ig:123";
        // the flag makes later reloads skip it even if the value changes.
        _numSet = true;
        SetIdent(c.PhoneDisplay);
      }
      // Profil des visiteurs web : ajouté une fois à l'identifiant.
      if (c.Visitor is ConvVisitor vis && !_visSet && Channel == "web")
      {
        // The profile is appended to the current identifier text once, after any number update
        // above.
        _visSet = true;
        _identText.SetText(_identText.GetText() + VisitorText(vis));
      }
      var all = c.Messages ?? new();
      // Empreinte du fil : rien n'est reconstruit tant qu'elle ne change pas.
      var key = string.Join('|', all.Select(m => $"{m.Ts}~{m.Role}~{m.Content}~{m.Kind}"));
      // The fingerprint joins time, role, content and kind, e.g. "1700000000~user~hi~text|...", so
      // any new, edited or removed message forces a rebuild while identical reloads return here.
      if (key == _last) return;

      var adj = _scroll.GetVadjustment();
      // Measured before clearing: with upper 1000, page size 400 and value 530 the gap is 70 px,
      // under 80, so the view counts as at the bottom and follows new messages.
      var atBottom = adj.GetUpper() - adj.GetValue() - adj.GetPageSize() < 80;
      _last = key;

      Clear(_msgs);
      if (all.Count == 0)
      {
        var empty = ActivityAUi.Label("-", "ory-aa-dash");
        empty.SetXalign(0.5f);
        empty.SetMarginTop(24);
        _msgs.Append(empty);
        return;
      }
      var day = "";
      foreach (var m in all)
      {
        // Messages without a timestamp get no day separator and do not reset the current day, so
        // they stay under the previous header.
        if (m.Ts > 0)
        {
          var d = DayLabel(m.Ts);
          if (d != day)
          {
            day = d;
            var sep = ActivityAUi.Label(d, "ory-aa-day");
            sep.SetHalign(Align.Center);
            sep.SetMarginTop(12);
            sep.SetMarginBottom(8);
            _msgs.Append(sep);
          }
        }
        _msgs.Append(Bubble(m));
      }
      // A silent reload scrolls only if the operator was already near the bottom, which leaves
      // someone reading older messages where they are.
      if (!silent || atBottom) ScrollEnd();
    }
    catch (ApiException ex) when (!ex.SignedOut)
    {
      // Jusqu'à cinq nouveaux essais espacés de 1,5 s avant d'afficher l'échec.
      if (tries < 5)
      {
        // Up to five retries 1.5 s apart, so a failing load gives up after six attempts and about
        // 7.5 s, with the retries carrying the same silent flag.
        await Task.Delay(1500);
        await LoadAsync(silent, tries + 1);
        return;
      }
      // Atterrissage d'ouverture : remplace le « Chargement… » figé par une main tendue, jamais
      // un écran vide. Le rafraîchissement silencieux suivant efface tout si la connexion revient.
      if (silent) return;
      // Only a visible load reaches this box; a silent failure leaves the last rendered thread in
      // place.
      Clear(_msgs);
      var box = Box.New(Orientation.Vertical, 6);
      box.SetHalign(Align.Center);
      box.SetMarginTop(24);
      box.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.load_fail"), "ory-aa-muted"));
      var retry = Button.NewWithLabel("↻ " + ActivityAUi.T("act.conv.retry"));
      retry.AddCssClass("ory-aa-media");
      retry.OnClicked += async (_, _) => await LoadAsync(silent: false);
      box.Append(retry);
      _msgs.Append(box);
    }
    catch (ApiException) { Stop(); }
  }

  /// <summary>Descend en bas du fil — différé, GTK a besoin du calcul de mise en page avant
  /// que les bornes soient bonnes.</summary>
  private void ScrollEnd() => GLib.Functions.IdleAdd(200, () =>
  {
    // Queued at idle priority 200 so it runs after GTK has measured the new children; read sooner,
    // upper would still hold the old height.
    var a = _scroll.GetVadjustment();
    a.SetValue(a.GetUpper());
    return false;
  });

  /// <summary>Profil du visiteur web — drapeau et pays, IP, source du chat avec la page
  /// d'origine, puis client et forfait.</summary>
  private static string VisitorText(ConvVisitor v)
  {
    var parts = new List<string>();
    var code = (v.Country ?? "").ToUpperInvariant();
    // Accepts only two ASCII letters after upper-casing, and excludes "XX" and "T1"; anything else
    // gives no flag and no country part.
    if (code.Length == 2 && code.All(char.IsAsciiLetterUpper) && code != "XX" && code != "T1")
    {
      // 0x1F1E6 is the regional indicator for "A" in Unicode, so each letter maps to its indicator
      // and the pair renders as a flag, e.g. "FR" gives U+1F1EB U+1F1F7.
      var flag = char.ConvertFromUtf32(0x1F1E6 + code[0] - 'A') +
                 char.ConvertFromUtf32(0x1F1E6 + code[1] - 'A');
      parts.Add(flag + " " + (AiProfileService.CountryName(code, ActivityAUi.L) ?? code));
    }
    if (!string.IsNullOrEmpty(v.Ip)) parts.Add(v.Ip);
    if (!string.IsNullOrEmpty(v.Origin))
    {
      // Origins starting with "lp-chat" are a landing-page chat, voice if the string contains
      // "voice"; any other origin is labelled as the bubble.
      var src = v.Origin.StartsWith("lp-chat", StringComparison.Ordinal)
        ? ActivityAUi.T(v.Origin.Contains("voice", StringComparison.Ordinal) ? "act.conv.o_lpvoice" : "act.conv.o_lpchat")
        : ActivityAUi.T("act.conv.o_bubble");
      var host = "";
      // Only an absolute page URL contributes: host plus path without a trailing slash, cut to 48
      // characters, e.g. "example.com/pricing".
      if (System.Uri.TryCreate(v.Page, UriKind.Absolute, out var page))
        host = (page.Host + page.AbsolutePath).TrimEnd('/');
      if (host.Length > 48) host = host[..48];
      parts.Add($"{ActivityAUi.T("act.conv.origin")}: {src}{(host.Length > 0 ? " (" + host + ")" : "")}");
    }
    // A plan is joined only when a customer is present, with underscores shown as spaces, e.g.
    // "pro_yearly" becomes "pro yearly".
    if (!string.IsNullOrEmpty(v.Customer))
      parts.Add($"{ActivityAUi.T("act.conv.o_customer")}: {v.Customer}" +
        (string.IsNullOrEmpty(v.Plan) ? "" : " · " + v.Plan.Replace('_', ' ')));
    // A leading " · " lets the caller append the result directly to the identifier text, and no
    // parts give an empty string.
    return parts.Count > 0 ? " · " + string.Join(" · ", parts) : "";
  }

  private static string DayLabel(long ts)
  {
    // Seconds since the Unix epoch are turned into a local calendar date, so the labels follow the
    // machine's time zone, e.g. yesterday 23:30 local is "yesterday", not today.
    var d = DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime.Date;
    if (d == DateTime.Today) return ActivityAUi.T("act.conv.today");
    if (d == DateTime.Today.AddDays(-1)) return ActivityAUi.T("act.conv.yesterday");
    return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
  }

  /// <summary>Corps de bulle — URLs rendues cliquables (Pango n'auto-détecte rien), retour à la
  /// ligne bienvenu. Échappé d'abord : le texte est du contenu libre.</summary>
  private static Label Body(string text)
  {
    var esc = GLib.Functions.MarkupEscapeText(text, -1);
    // Escaping first turns "&" into "&amp;", so the pattern joins query parts across "&amp;", e.g.
    // "?a=1&b=2" links whole, and "&lt;" ends a URL because "&" is excluded.
    var linked = Regex.Replace(esc, @"https?://[^\s&]+(?:&amp;[^\s&]+)*",
      m => $"<a href=\"{m.Value}\">{m.Value}</a>");
    var label = Label.New("");
    label.SetMarkup(linked);
    label.SetWrap(true);
    label.SetWrapMode(Pango.WrapMode.WordChar);
    label.SetXalign(0);
    label.SetSelectable(true);
    // Wrapping by word or character at about 56 characters keeps long URLs or unbroken strings
    // from widening the bubble past the pane.
    label.SetMaxWidthChars(56);
    return label;
  }

  private Widget Bubble(ConvMessage m)
  {
    // Outgoing messages are styled and aligned to the end and incoming ones to the start; a
    // message marked "clair" also gets an AI label with the session's AI name or "IA".
    var mine = m.Mine;
    var box = Box.New(Orientation.Vertical, 5);
    box.AddCssClass(mine ? "ory-aa-out" : "ory-aa-in");
    box.SetHalign(mine ? Align.End : Align.Start);
    box.SetMarginTop(4);
    box.SetMarginBottom(4);

    // Réponse de l'agent IA (by == clair).
    if (m.By == "clair")
      box.Append(ActivityAUi.Label("🤖 " + (Services.Session.Me?.AiName is { Length: > 0 } n ? n : "IA"),
        "ory-aa-clair"));

    var text = (m.Content ?? "").Trim();
    switch (m.Kind)
    {
      case "image" or "sticker":
        box.Append(MediaImage(m));
        if (text.Length > 0) box.Append(Body(text));
        break;
      case "audio":
        box.Append(MediaLink("\uF04B", "🎙\uFE0F " + ActivityAUi.T("act.conv.listen"), async b => await PlayAsync(m.Mid, b)));
        break;
      case "video":
        box.Append(MediaLink("\uF144", "🎬 " + ActivityAUi.T("act.conv.video"), async b => await OpenFileAsync(m, b, video: true)));
        if (text.Length > 0) box.Append(Body(text));
        break;
      case "document":
        // Bytes above 1,048,576 are shown in MB with one decimal, e.g. 2,621,440 gives "2.5 MB";
        // smaller sizes show whole KB with a floor of 1, so 500 bytes gives "1 KB".
        var size = m.Size is > 0
          ? (m.Size > 1_048_576 ? $"{m.Size / 1_048_576.0:0.0} MB" : $"{Math.Max(1, m.Size.Value / 1024)} KB")
          : "";
        box.Append(MediaLink("\uF15C", (m.Name ?? "file") + (size.Length > 0 ? "  " + size : ""),
          async b => await OpenFileAsync(m, b, video: false)));
        if (text.Length > 0) box.Append(Body(text));
        break;
      default:
        // Courriel ✉ : objet en gras en tête du corps
        if (m.Channel == "email" && text.StartsWith("✉\uFE0F", StringComparison.Ordinal))
        {
          // Email text starting with the envelope mark shows its first line as a bold subject and
          // the rest as the body; without a newline the whole text is the subject.
          var nl = text.IndexOf('\n', StringComparison.Ordinal);
          box.Append(ActivityAUi.Label(nl > 0 ? text[..nl] : text, "ory-aa-strong", true));
          if (nl > 0) box.Append(Body(text[nl..].TrimStart()));
        }
        else box.Append(Body(m.Content ?? ""));
        break;
    }

    // Messages with a timestamp get a local HH:mm under the content; those with 0 or less get no
    // time at all.
    if (m.Ts > 0)
    {
      var t = ActivityAUi.Label(
        DateTimeOffset.FromUnixTimeSeconds(m.Ts).LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture),
        "ory-aa-time");
      t.SetXalign(1);
      box.Append(t);
    }
    return box;
  }

  /// <summary>Pastille cliquable d'un média (icône + nom).</summary>
  private static Button MediaLink(string glyph, string text, Func<Button, Task> click)
  {
    var row = Box.New(Orientation.Horizontal, 6);
    row.Append(Ui.Fa(glyph, 11));
    var lb = Label.New(text);
    lb.SetWrap(true);
    row.Append(lb);
    var b = Button.New();
    b.SetChild(row);
    b.AddCssClass("ory-aa-media");
    b.SetHalign(Align.Start);
    // The button passes itself to the handler, so loaders can dim it and restore its opacity when
    // they finish.
    b.OnClicked += async (_, _) => await click(b);
    return b;
  }

  /// <summary>Image : aperçu miniature s'il est fourni, plein format (décodé en mémoire) au clic ;
  /// sans miniature, un lien le charge.</summary>
  private Widget MediaImage(ConvMessage m)
  {
    var host = Box.New(Orientation.Vertical, 0);
    var built = false;
    if (!string.IsNullOrEmpty(m.Thumb))
    {
      // Thumbnails are base64 in the message; if the texture helper returns null, the link
      // fallback below is used instead.
      var tex = ActivityAUi.Texture(Convert.FromBase64String(m.Thumb));
      if (tex != null)
      {
        var pic = Picture.NewForPaintable(tex);
        // Width fixed at 220 with the height following the image ratio, e.g. 400×300 gives 165;
        // Math.Max guards a zero width.
        pic.SetSizeRequest(220, (int)(220.0 * tex.GetHeight() / Math.Max(1, tex.GetWidth())));
        pic.SetContentFit(ContentFit.Contain);
        var b = Button.New();
        b.SetChild(pic);
        b.AddCssClass("ory-aa-media");
        b.SetTooltipText(ActivityAUi.T("act.conv.view"));
        b.OnClicked += async (_, _) => await FullImageAsync(m.Mid, pic, b);
        host.Append(b);
        built = true;
      }
    }
    // Without a usable thumbnail a link is shown, and only a successful full load swaps the link
    // for the picture, so a failure leaves the link to try again.
    if (!built)
      host.Append(MediaLink("\uF03E",
        m.Kind == "sticker" ? "🗒\uFE0F " + ActivityAUi.T("act.conv.sticker") : "🖼\uFE0F " + ActivityAUi.T("act.conv.view"),
        async b =>
        {
          // Montage seulement quand le plein format a abouti.
          var pic = Picture.New();
          if (await FullImageAsync(m.Mid, pic, b))
          {
            Clear(host);
            host.Append(pic);
          }
        }));
    return host;
  }

  /// <summary>Charge le média plein format dans <paramref name="pic"/> — vrai quand c'est affiché.</summary>
  private async Task<bool> FullImageAsync(string mid, Picture pic, Button b)
  {
    // A message without a media id cannot be fetched, and returns false at once with no toast.
    if (string.IsNullOrEmpty(mid)) return false;
    b.SetOpacity(0.6);
    try
    {
      var media = await _crm.MediaAsync(mid);
      // A non-image MIME type or missing data goes down the same FormatException path as bad
      // base64, ending in one toast and false.
      if (!(media.MimeType ?? "").StartsWith("image/", StringComparison.Ordinal) ||
          media.Base64 == null)
        throw new FormatException();
      var tex = ActivityAUi.Texture(Convert.FromBase64String(media.Base64)) ?? throw new FormatException();
      pic.SetPaintable(tex);
      pic.SetSizeRequest(260, (int)(260.0 * tex.GetHeight() / Math.Max(1, tex.GetWidth())));
      b.SetCanTarget(false);   // l'aperçu reste en place, le plein format prend le relais
      b.SetOpacity(1);
      return true;
    }
    catch (Exception ex) when (ex is ApiException or FormatException)
    {
      b.SetOpacity(1);
      Toast(ActivityAUi.T("act.conv.no_media"));
      return false;
    }
  }

  private async Task PlayAsync(string mid, Button b)
  {
    // Null base64 becomes an empty array; a clip the player cannot read fails inside GStreamer
    // rather than here.
    if (string.IsNullOrEmpty(mid)) return;
    b.SetOpacity(0.6);
    try
    {
      var media = await _crm.MediaAsync(mid);
      var bytes = Convert.FromBase64String(media.Base64 ?? "");
      // The previous player is stopped before being replaced, so only one clip plays at a time and
      // Stop can silence the current one.
      _player?.SetPlaying(false);
      _player = MediaFile.NewForInputStream(Gio.MemoryInputStream.NewFromBytes(GLib.Bytes.New(bytes)));
      _player.Play();
    }
    catch (Exception ex) when (ex is ApiException or FormatException or GLib.GException)
    {
      Toast(ActivityAUi.T("act.conv.no_media"));
    }
    b.SetOpacity(1);
  }

  private async Task OpenFileAsync(ConvMessage m, Button b, bool video)
  {
    if (string.IsNullOrEmpty(m.Mid)) return;
    b.SetOpacity(0.6);
    try
    {
      var media = await _crm.MediaAsync(m.Mid);
      var bytes = Convert.FromBase64String(media.Base64 ?? "");
      // Only a video with a video/ MIME type is written to a temp file and opened with the system
      // handler; other media, or a mislabelled video, go to the save dialog under the message name
      // or "file".
      if (video && (media.MimeType ?? "").StartsWith("video/", StringComparison.Ordinal))
      {
        // Extension from the MIME subtype without parameters, e.g. "video/mp4; codecs=avc1" gives
        // "mp4"; the media id makes the name, so reopening the same clip overwrites its file.
        var ext = (media.MimeType ?? "video/mp4").Split('/')[1].Split(';')[0];
        var path = Path.Combine(Path.GetTempPath(), "telronex-" + m.Mid + "." + ext);
        await File.WriteAllBytesAsync(path, bytes);
        ActivityAUi.Launch(b, new System.Uri(path).AbsoluteUri);
      }
      else await ActivityAUi.SaveAsync(b, bytes, m.Name ?? "file");
    }
    catch (Exception ex) when (ex is ApiException or FormatException or IOException)
    {
      Toast(ActivityAUi.T("act.conv.no_media"));
    }
    b.SetOpacity(1);
  }

  private Widget Composer()
  {
    var wrap = Box.New(Orientation.Vertical, 6);
    wrap.AddCssClass("ory-aa-composer");

    var row = Box.New(Orientation.Horizontal, 7);
    var attach = RoundBtn("\uF0C6", ActivityAUi.T("act.conv.attach"));
    attach.OnClicked += async (_, _) => await AttachAsync(attach);
    row.Append(attach);
    // Voice conversations get their own placeholder and hint; other hints depend on the "fb:",
    // "ig:" or "email:" id prefix, with a generic one otherwise.
    var voice = Channel == "voice";
    _input.SetPlaceholderText(ActivityAUi.T(voice ? "act.conv.voice_ph" : "act.conv.reply_ph"));
    _input.AddCssClass("ory-aa-reply");
    _input.SetHexpand(true);
    _input.SetMaxLength(4096);
    _input.OnActivate += async (_, _) => await SendAsync();
    row.Append(_input);
    var send = RoundBtn("\uF1D8", ActivityAUi.T("act.conv.send"), send: true);
    send.OnClicked += async (_, _) => await SendAsync();
    row.Append(send);
    wrap.Append(row);

    _hint.SetText(ActivityAUi.T(voice ? "act.conv.voice_hint"
      : _phone.StartsWith("fb:", StringComparison.Ordinal) ? "act.conv.hint_fb"
      : _phone.StartsWith("ig:", StringComparison.Ordinal) ? "act.conv.hint_ig"
      : _phone.StartsWith("email:", StringComparison.Ordinal) ? "act.conv.hint_email" : "act.conv.hint"));
    _hint.AddCssClass("ory-aa-hint");
    _hint.SetWrap(true);
    wrap.Append(_hint);
    return wrap;
  }

  /// <summary>Bouton rond de la barre de saisie.</summary>
  private static Button RoundBtn(string glyph, string name, bool send = false)
  {
    var b = Button.New();
    b.SetChild(Ui.Fa(glyph, 14));
    b.AddCssClass("ory-aa-round");
    if (send) b.AddCssClass("send");
    b.SetTooltipText(name);
    b.SetValign(Align.Center);
    return b;
  }

  /// <summary>Bulle optimiste en attendant le rafraîchissement.</summary>
  private void AddMine(Widget content)
  {
    // Appended straight into _msgs; the next reload whose fingerprint differs clears it along with
    // everything else and shows the server's version.
    var box = Box.New(Orientation.Vertical, 5);
    box.AddCssClass("ory-aa-out");
    box.SetHalign(Align.End);
    box.SetMarginTop(4);
    box.SetMarginBottom(4);
    box.Append(content);
    var t = ActivityAUi.Label(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture), "ory-aa-time");
    t.SetXalign(1);
    box.Append(t);
    _msgs.Append(box);
    ScrollEnd();
  }

  private async Task SendAsync()
  {
    var txt = _input.GetText().Trim();
    // Blank input sends nothing. The field is disabled during the call and is cleared only after
    // the server accepts, so a failed send keeps the text for retry.
    if (txt.Length == 0) return;
    _input.SetSensitive(false);
    try
    {
      await _crm.SendAsync(_phone, txt);
      AddMine(Body(txt));
      _input.SetText("");
    }
    catch (ApiException) { Toast(ActivityAUi.T("act.conv.send_err")); }
    _input.SetSensitive(true);
    _input.GrabFocus();
  }

  /// <summary>Pièce(s) jointe(s) — plusieurs fichiers en série ; seul le premier porte la légende
  /// du champ.</summary>
  private async Task AttachAsync(Widget from)
  {
    // More than five files, or any file over 20 MiB (20,971,520 bytes), rejects the whole batch
    // before anything is read or sent.
    var picked = await ActivityAUi.PickAsync(from, true, false);
    if (picked.Count == 0) return;
    if (picked.Count > 5) { Toast(ActivityAUi.T("act.conv.max_files")); return; }
    var infos = picked.Select(p => new FileInfo(p)).ToList();
    if (infos.Any(f => f.Length > 20 * 1024 * 1024)) { Toast(ActivityAUi.T("act.conv.too_big")); return; }

    // The caption is read once up front, and the id is copied to a local, so both stay fixed for
    // the whole loop.
    var caption = _input.GetText().Trim();
    var phone = _phone;
    for (var i = 0; i < infos.Count; i++)
    {
      var f = infos[i];
      var bytes = await File.ReadAllBytesAsync(f.FullName);
      var mime = Attachments.MimeOf(f.Name);
      // Files are sent one after another, each awaited. A failure on one gives an error toast and
      // the loop goes on to the next file.
      try
      {
        await _crm.SendFileAsync(phone, bytes, mime, f.Name, i == 0 ? caption : "");

        // Image ou document en bulle optimiste (miniature au format de l'aperçu).
        var content = Box.New(Orientation.Vertical, 5);
        // Images that decode get a 220-pixel-wide preview like the thread thumbnails; others, or
        // images that fail to decode, show a document icon and the file name.
        if (mime.StartsWith("image/", StringComparison.Ordinal) &&
            ActivityAUi.Texture(bytes) is var tex && tex != null)
        {
          var pic = Picture.NewForPaintable(tex);
          pic.SetSizeRequest(220, (int)(220.0 * tex.GetHeight() / Math.Max(1, tex.GetWidth())));
          content.Append(pic);
        }
        else
        {
          var row = Box.New(Orientation.Horizontal, 8);
          row.Append(Ui.Fa("\uF15C", 16, true));
          row.Append(ActivityAUi.Label(f.Name, "ory-aa-bold", true));
          content.Append(row);
        }
        // The caption goes with the first file only; the input is cleared after that file is
        // accepted, so a failed first send keeps the text.
        if (i == 0 && caption.Length > 0)
        {
          content.Append(Body(caption));
          _input.SetText("");
        }
        AddMine(content);
        // The success toast depends only on the last file succeeding, so earlier failures still
        // showed their own error toasts.
        if (i == infos.Count - 1)
          Toast(ActivityAUi.T("act.conv.file_sent") + " ✓");
      }
      catch (ApiException) { Toast(ActivityAUi.T("act.conv.send_err")); }
    }
  }
}
