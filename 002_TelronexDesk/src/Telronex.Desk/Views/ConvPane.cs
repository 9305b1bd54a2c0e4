/*
 * Builds and runs the conversation view for one contact. It holds a header with name editing, an
 * identity link and card, brain, delete and close buttons; an AI toggle row with call-recording
 * buttons; a two-tab brain panel; a scrolling message list; and a composer for text, files and
 * voice notes. The constructor assembles the widgets, starts the conversation, rule and recording
 * loads without awaiting them, then polls Load every two seconds, and Load redraws only when a
 * signature of the messages changes. Server calls go through the CrmA instance, and failures
 * mostly show a toast or roll back state that was set early. Stop must run when the pane goes
 * away, to remove the poll timer and halt players, and it also ends a voice-note recording unless
 * called as paused.
 */
using System.Text.RegularExpressions;
using Adw;
using GObject;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Billing;
using Telronex.Core.Chat;
using Telronex.Core.Crm;
using Telronex.Core.I18n;
using Telronex.Core.Panel;
using Pango;

namespace Telronex.Desk.Views;

/// <summary>Conversation pane — the native face of SPA ActivityConvPane.</summary>
internal sealed class ConvPane
{
    /// <summary>
    /// Static, so every pane in the process shares it. DeleteAsync adds the raw conversation key
    /// after each successful delete, and nothing in this class removes entries.
    /// </summary>
    public static readonly HashSet<string> Deleted = [];

    private readonly Box _root = Box.New(Orientation.Vertical, 0);
    public Widget Widget => _root;

    private readonly CrmA _crm;
    private readonly ToastOverlay _toasts;
    private readonly Action<string, string> _openPage;
    private readonly ConvItem _it;
    private readonly Action _closed;
    private readonly Action<string> _renamed;
    /// <summary>
    /// _phone is the raw conversation key, with null turned into empty, and it may carry a channel
    /// prefix such as "email:". _digits keeps only the digits of that key and stays empty for email
    /// conversations, which hides the AI row and the brain button.
    /// </summary>
    private readonly string _phone, _digits;
    /// <summary>
    /// Target the identity button opens. Null makes a click do nothing, and SetIdent sets it.
    /// </summary>
    private string? _identUri;
    private readonly Box _nameRow = Box.New(Orientation.Horizontal, 6);
    private readonly Button _ident = Button.New();
    private readonly Label _identText = Label.New("");
    private readonly Box _aiRow = Box.New(Orientation.Horizontal, 12);
    private readonly Switch _aiToggle = Switch.New();
    private readonly Label _aiOk = Label.New("✓");
    private readonly Box _brainRow = Box.New(Orientation.Vertical, 6);
    /// <summary>
    /// Not readonly because BrainRow replaces it with the text view that ActivityAUi.Area creates.
    /// </summary>
    private TextView _brainText = TextView.New();
    private readonly Box _msgs = Box.New(Orientation.Vertical, 2);
    private readonly ScrolledWindow _scroll = ScrolledWindow.New();
    private readonly Entry _input = Entry.New();
    private readonly Label _hint = Label.New("");
    private readonly FlowBox _recBox = FlowBox.New();
    private readonly MediaControls _recPlay = MediaControls.New(null);
    /// <summary>
    /// GLib source id of the two-second poll. Zero means no poll is running, so Stop removes the
    /// source at most once.
    /// </summary>
    private uint _timer;
    /// <summary>
    /// _last is the signature of the last message list drawn. It starts empty so the first
    /// successful load always draws. _name is the shown name, and EditName changes it before the
    /// server confirms.
    /// </summary>
    private string _last = "", _name;
    /// <summary>
    /// Brain rule loaded by LoadRuleAsync, or null when none has loaded or none exists. Saves pass
    /// it back and keep the old value when the server returns null.
    /// </summary>
    private BrainRule? _rule;
    private readonly bool _email;
    /// <summary>
    /// Autopilot id for email conversations. SaveAiAsync sends nothing to the server while it is
    /// null.
    /// </summary>
    private long? _emailAp;
    /// <summary>
    /// _numSet and _visSet make Load apply the server's phone display and the visitor suffix once
    /// each, because Load runs every two seconds and the suffix is appended. _filling mutes the
    /// toggle handler while code sets the switch.
    /// </summary>
    private bool _numSet, _visSet, _filling;
    private MediaFile? _player;
    /// <summary>
    /// _player plays message audio and _recPlayer plays call recordings. Each new playback stops
    /// the previous one of the same kind.
    /// </summary>
    private MediaFile? _recPlayer;

    public ConvPane(CrmA crm, ToastOverlay toasts, Action<string, string> openPage,
                    ConvItem it, Action closed, Action<string> renamed)
    {
        _crm = crm; _toasts = toasts; _openPage = openPage; _it = it; _closed = closed; _renamed = renamed;
        _phone = it.PhoneRaw ?? "";
        _name = it.Name ?? "";
        // Ordinal prefix test, so only the exact lowercase "email:" marks an email conversation.
        _email = _phone.StartsWith("email:", StringComparison.Ordinal);
        _digits = _email ? "" : CrmFormat.Digits(_phone);

        _root.AddCssClass("ory-aa-pane");
        _root.SetVexpand(true);
        _root.SetOverflow(Overflow.Hidden);
        _root.Append(Header());
        AiRow();
        _root.Append(_aiRow);
        _recPlay.AddCssClass("ory-aa-airow");
        _recPlay.SetVisible(false);
        _root.Append(_recPlay);
        BrainRow();
        _root.Append(_brainRow);
        _msgs.AddCssClass("ory-aa-msgs");
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scroll.SetVexpand(true);
        _scroll.SetChild(_msgs);
        _root.Append(_scroll);
        _root.Append(Composer());
        // Placeholder shown until the first Load clears the list.
        var l = ActivityAUi.Label(ActivityAUi.T("act.conv.load_conv"), "ory-aa-tiny");
        l.SetXalign(0.5f);
        l.SetMarginTop(40);
        _msgs.Append(l);
        // Load and LoadRuleAsync are started without awaiting, so the constructor finishes while
        // both requests are still pending.
        Load();
        LoadRuleAsync();
        // Recordings are fetched only when AiRow made the row visible, which needs digits, no
        // "@lid" and no email key.
        if (_aiRow.GetVisible()) LoadRecsAsync();
        // Returning true keeps the source alive until Stop removes it. silent stops a failing poll
        // from replacing the list and only scrolls if the reader was already at the bottom.
        _timer = GLib.Functions.TimeoutAdd(0, 2000, () => { Load(silent: true); return true; });
    }

    /// <summary>
    /// paused=true stops polling and playback but leaves a voice-note recording and its counter
    /// running. The default also ends the recording.
    /// </summary>
    public void Stop(bool paused = false)
    {
        if (_timer != 0) GLib.Functions.SourceRemove(_timer);
        _timer = 0;
        _player?.SetPlaying(false);
        _player = null;
        _recPlayer?.SetPlaying(false);
        _recPlayer = null;
        if (paused) return;                // a voice note being recorded goes on while the view is hidden
        // Stops the counter and the recorder. The tuple the recorder returns is dropped here, so
        // nothing is sent.
        if (_vnTimer != 0) { GLib.Functions.SourceRemove(_vnTimer); _vnTimer = 0; }
        if (_vn.Recording) _vn.Stop();
    }

    // ---- call recordings
    private async Task LoadRecsAsync()
    {
        var recs = await _crm.CallRecordingsAsync(_digits);
        // With no recordings, _recBox stays hidden as AiRow left it.
        if (recs.Count == 0) return;
        var head = Ui.Fa("\uF025", 13);
        head.AddCssClass("ory-aa-tiny");
        head.SetTooltipText(ActivityAUi.T("act.conv.rec_play"));
        _recBox.Append(head);
        foreach (var r in recs)
        {
            var ic = Ui.Fa("\uF04B", 10);
            var row = Box.New(Orientation.Horizontal, 5);
            row.Append(ic);
            row.Append(ActivityAUi.Label(r.Label, "ory-aa-tiny"));
            var b = Button.New();
            b.SetChild(row);
            b.AddCssClass("ory-aa-recbtn");
            b.SetTooltipText(ActivityAUi.T("act.conv.rec_play"));
            // Each handler captures its own recording, button and icon label, so clicks on
            // different recordings do not interfere.
            b.OnClicked += async (_, _) => await PlayRecAsync(r, b, ic);
            _recBox.Append(b);
        }
        _recBox.SetVisible(true);
    }

    private async Task PlayRecAsync(CallRecording r, Button b, Label ic)
    {
        // Disables the button and shows a busy glyph during the download. Both are restored after
        // success or after one of the caught errors.
        b.SetSensitive(false);
        ic.SetLabel("\uF110");
        try
        {
            var bytes = await _crm.CallRecordingAsync(r);
            // Stops the recording that is already playing before the stream is replaced. The
            // shared media controls then bind to the new stream.
            _recPlayer?.SetPlaying(false);
            _recPlayer = AudioFiles.Media(bytes, ".mp3");
            _recPlay.SetMediaStream(_recPlayer);
            _recPlay.SetVisible(true);
            _recPlayer.Play();
        }
        catch (Exception e) when (e is ApiException or System.Net.Http.HttpRequestException or GLib.GException)
        {
            Toast(ActivityAUi.T("act.conv.rec_none"));
        }
        b.SetSensitive(true);
        ic.SetLabel("\uF04B");
    }

    private void Toast(string text) => ActivityAUi.Toast(_toasts, text);
    private string Channel => CrmFormat.ChannelOf(_phone);

    /// <summary>
    /// Removes children one at a time until the box has none.
    /// </summary>
    private static void Clear(Box b)
    {
        while (b.GetFirstChild() is { } c) b.Remove(c);
    }

    // ---- header
    private Widget Header()
    {
        var h = Box.New(Orientation.Horizontal, 8);
        h.AddCssClass("ory-aa-pane-h");
        var nameCol = Box.New(Orientation.Vertical, 2);
        nameCol.SetHexpand(true);
        NameRow();
        nameCol.Append(_nameRow);
        var ch = Box.New(Orientation.Horizontal, 6);
        // Channel "ext" is mapped to the icon name "extension". Other channel names are passed
        // through as they are.
        var chIcon = ActivityAUi.Icon(CrmWords.ChannelIcon(Channel == "ext" ? "extension" : Channel), 12);
        chIcon.AddCssClass("ory-aa-tiny");
        ch.Append(chIcon);
        _identText.SetEllipsize(EllipsizeMode.End);
        _identText.SetXalign(0);
        _ident.SetChild(_identText);
        _ident.AddCssClass("ory-aa-ident");
        // Does nothing until SetIdent has set a URI. The channels that clear it leave a plain
        // label.
        _ident.OnClicked += (_, _) => { if (_identUri != null) ActivityAUi.Launch(_ident, _identUri); };
        ch.Append(_ident);
        nameCol.Append(ch);
        SetIdent();
        h.Append(nameCol);

        var card = Square("\uF2B9", ActivityAUi.T("act.conv.open_card"), "");
        card.OnClicked += async (_, _) => await OpenCardAsync(card);
        h.Append(card);
        // Not awaited. The card button keeps the generic tooltip until the lookup finishes.
        CardTitleAsync(card);
        // The brain button needs a numeric key that does not end in "@lid" and a channel of
        // whatsapp or voice. This matches the rule-based AI that SaveRuleAsync keys by digits.
        if (_digits.Length > 0 && !_phone.EndsWith("@lid", StringComparison.Ordinal)
            && Channel is "whatsapp" or "voice")
        {
            var bn = Square("\uF2DB", "Brain", "");
            bn.OnClicked += (_, _) => OpenBrain();
            h.Append(bn);
        }
        var del = Square("\uF1F8", ActivityAUi.T("act.conv.del_tt"), "danger");
        del.OnClicked += async (_, _) => await DeleteAsync();
        h.Append(del);
        var close = Square("\uF00D", ActivityAUi.T("act.conv.close"), "muted");
        // Stops timers and players before telling the owner, so a closed pane stops polling.
        close.OnClicked += (_, _) => { Stop(); _closed(); };
        h.Append(close);
        return h;
    }

    /// <summary>
    /// An empty tone adds no extra CSS class. "danger" and "muted" give the delete and close
    /// buttons their look.
    /// </summary>
    private static Button Square(string glyph, string name, string tone)
    {
        var b = Button.New();
        b.SetChild(Ui.Fa(glyph, 14));
        b.AddCssClass("ory-aa-sq");
        if (tone.Length > 0) b.AddCssClass(tone);
        b.SetTooltipText(name);
        b.SetValign(Align.Center);
        return b;
    }

    /// <summary>
    /// Rebuilds the name label and pencil from _name. Every outcome of EditName ends here.
    /// </summary>
    private void NameRow()
    {
        Clear(_nameRow);
        var nm = ActivityAUi.Label(_name, "ory-aa-pane-name");
        nm.SetEllipsize(EllipsizeMode.End);
        _nameRow.Append(nm);
        var pen = Button.New();
        pen.SetChild(Ui.Fa("\uF303", 11));
        pen.AddCssClass("ory-aa-pen");
        pen.SetTooltipText(ActivityAUi.T("act.conv.edit"));
        pen.OnClicked += (_, _) => EditName();
        _nameRow.Append(pen);
    }

    /// <summary>SPA NameCell's editing state: Enter kaydet, Esc iptal, blur = kaydet.</summary>
    private void EditName()
    {
        Clear(_nameRow);
        var cur = _name;
        // The field starts empty when the current name looks like a phone number: an optional
        // plus, a digit, then digits, spaces or dots. For example "+90 555 12.34" starts blank,
        // while "Ana" is prefilled.
        var f = ActivityAUi.Field(ActivityAUi.T("act.conv.name"),
            Regex.IsMatch(cur, @"^\+?\d[\d .]*$") ? "" : cur);
        f.SetMaxLength(120);
        f.SetSizeRequest(200, -1);
        _nameRow.Append(f);
        // Shared by the Enter, Escape and focus-leave handlers, so only the first of them acts.
        bool done = false;
        async Task quit(bool save)
        {
            if (done) return;
            done = true;                                     // Enter + blur çift gitmesin
            var v = f.GetText().Trim();
            // Escape, an empty text or an unchanged name restores the label without calling the
            // server. For example, retyping "Ana" over "Ana" does nothing.
            if (!save || v.Length == 0 || v == cur)
            {
                NameRow();
                return;
            }
            // Shows the new name at once. A false result or an ApiException puts back the previous
            // name.
            _name = v;
            NameRow();                                       // iyimser
            try
            {
                if (await _crm.RenameAsync(_phone, v))
                {
                    // The owner hears about the rename only after the server confirms it.
                    _renamed(v);
                    Toast(ActivityAUi.T("act.conv.name_saved"));
                }
                else
                {
                    _name = cur;
                    NameRow();
                }
            }
            catch (ApiException)
            {
                _name = cur;
                NameRow();
            }
        }
        f.OnActivate += async (_, _) => await quit(true);
        var key = EventControllerKey.New();
        // Returns true only for Escape, which consumes that key. Every other key passes on to the
        // entry.
        key.OnKeyPressed += (__, e) =>
        {
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
            // Discarded task because the key handler must return synchronously.
            _ = quit(false);
            return true;
        };
        f.AddController(key);
        var focus = EventControllerFocus.New();
        // Leaving the field saves. When Enter or Escape has already run, the focus loss that
        // follows from removing the field finds done set and does nothing.
        focus.OnLeave += (_, _) => _ = quit(true);
        f.AddController(focus);
        f.GrabFocus();
    }

    /// <summary>
    /// Builds the identity text and link from the digits of the server display, or of the item's
    /// display. By default the text is "+" plus digits with a chat link, and each channel case
    /// below overrides text, link or both. For example, if Digits returns 15550100 the text is
    /// "+15550100".
    /// </summary>
    private void SetIdent(string? displayFromServer = null)
    {
        var d = CrmFormat.Digits(displayFromServer ?? _it.PhoneDisplay);
        string text = d.Length > 0 ? "+" + d : "";
        string? uri = d.Length > 0 ? "https://wa.me/" + d : null;
        switch (Channel)
        {
            case "web": text = ActivityAUi.T("act.conv.visitor"); uri = null; break;
            case "telegram":
                // Drops the first three characters of the key, the channel prefix. If the rest is
                // all ASCII digits it shows the channel name, otherwise "@" plus the rest, as a
                // handle.
                var t = _phone[3..];
                text = t.All(char.IsAsciiDigit) ? "Telegram" : "@" + t;
                uri = null;
                break;
            case "messenger": text = "Messenger"; uri = null; break;
            case "instagram":
                var ig = _phone[3..];
                text = ig.All(char.IsAsciiDigit) ? "Instagram" : "@" + ig;
                uri = null;
                break;
            case "email":
                // The address comes from the key, and the link is a mailto of that address.
                text = CrmA.EmailAddress(_phone);
                uri = "mailto:" + text;
                break;
            // Keeps the default link when digits exist and shows "App" when there are none.
            case "ext": text = d.Length > 0 ? "+" + d : "App"; break;
            // Voice keeps the number text but drops the link.
            case "voice": uri = null; break;
        }
        _identText.SetText(text);
        _identUri = uri;
        // The tooltip shows the link when there is one, otherwise the text.
        _ident.SetTooltipText(uri ?? text);
    }

    /// <summary>
    /// create:false only looks the card up. The tooltip switches to contact or lead wording when a
    /// card exists, and an ApiException leaves the generic tooltip.
    /// </summary>
    private async Task CardTitleAsync(Button b)
    {
        try
        {
            var card = await _crm.CardOfAsync(_phone, create: false);
            if (card.Id != null)
                b.SetTooltipText(ActivityAUi.T(card.Saved ? "act.conv.open_contact" : "act.conv.open_lead"));
        }
        catch (ApiException) { }
    }

    /// <summary>
    /// create:true may create the card. With no id and NeedsContact set, it explains why instead of
    /// navigating. With no id otherwise, it falls back to the contact list.
    /// </summary>
    private async Task OpenCardAsync(Button b)
    {
        try
        {
            var card = await _crm.CardOfAsync(_phone, create: true);
            if (card.Id == null && card.NeedsContact)
            {
                b.SetTooltipText(ActivityAUi.T("act.conv.need_contact"));
                Toast(ActivityAUi.T("act.conv.need_contact"));
                return;
            }
            _openPage("activity", card.Id is { } id
                ? $"/activity/{(card.Saved ? "contacts" : "leads")}/{id}"
                : "/activity/contacts");
        }
        catch (ApiException) { Toast(ActivityAUi.T("act.lead.save_err")); }
    }

    /// <summary>
    /// The confirm prompt has {n} replaced by the current name. On success it records the key in
    /// Deleted, stops polling and closes; on a false result it only shows a toast.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (!await ActivityAUi.ConfirmAsync(_root,
                ActivityAUi.T("act.conv.del_q").Replace("{n}", _name),
                ActivityAUi.T("act.conv.del"), ActivityAUi.T("act.conv.del_warn")))
            return;
        if (await _crm.DeleteConversationAsync(_phone))
        {
            Deleted.Add(_phone);
            Stop();
            Toast(ActivityAUi.T("act.conv.del_done"));
            _closed();
        }
        else Toast(ActivityAUi.T("act.conv.del_err"));
    }

    // ---- ai row
    private void AiRow()
    {
        // The toggle starts active but disabled, and LoadRuleAsync enables it. The row is hidden
        // for email, for keys without digits and for keys containing "@lid", matched
        // case-insensitively here but ordinally in the header. An email row appears later only if
        // an autopilot is found.
        _aiRow.AddCssClass("ory-aa-airow");
        var txt = Box.New(Orientation.Vertical, 0);
        txt.SetHexpand(true);
        txt.Append(ActivityAUi.Label(ActivityAUi.T(_email ? "act.conv.ai_email_label" : "act.conv.ai_label"), "ory-aa-strong"));
        txt.Append(ActivityAUi.Label(ActivityAUi.T(_email ? "act.conv.ai_email_hint" : "act.conv.ai_hint"), "ory-aa-hint", true));
        _aiRow.Append(txt);
        _recBox.SetSelectionMode(SelectionMode.None);
        _recBox.SetMaxChildrenPerLine(5);
        _recBox.SetValign(Align.Center);
        _recBox.SetHalign(Align.End);
        _recBox.SetVisible(false);
        _aiRow.Append(_recBox);
        _aiOk.AddCssClass("ory-ok");
        _aiOk.SetVisible(false);
        _aiRow.Append(_aiOk);
        _aiToggle.SetValign(Align.Center);
        _aiToggle.SetActive(true);
        _aiToggle.SetSensitive(false);
        _aiToggle.SetTooltipText(ActivityAUi.T(_email ? "act.conv.ai_email_label" : "act.conv.ai_label"));
        _aiRow.Append(_aiToggle);
        _aiRow.SetVisible(!_email && _digits.Length > 0
            && !_phone.Contains("@lid", StringComparison.OrdinalIgnoreCase));
        // Returning false lets the switch take the new state normally. Changes made by code under
        // _filling are not saved back.
        _aiToggle.OnStateSet += (sw, e) =>
        {
            if (_filling) return false;
            bool want = e.State;
            _ = SaveAiAsync(want);
            return false;
        };
    }

    /// <summary>
    /// Disables the switch during the request. Email goes to the autopilot, and only when its id is
    /// known; other channels save the rule's AI flag with instructions left null, so they stay
    /// unchanged.
    /// </summary>
    private async Task SaveAiAsync(bool want)
    {
        _aiToggle.SetSensitive(false);
        try
        {
            if (_email)
            {
                if (_emailAp is { } apId)
                    await _crm.SetEmailAutopilotAsync(apId, want);
            }
            else
                _rule = (await _crm.SaveRuleAsync(_rule, _digits, _name, aiEnabled: want, instructions: null))
                        ?? _rule;
            _aiOk.SetVisible(true);
            // A one-shot source because the callback returns false. It hides the checkmark after
            // 1.6 seconds.
            GLib.Functions.TimeoutAdd(0, 1600, () => { _aiOk.SetVisible(false); return false; });
        }
        catch (ApiException)
        {
            // Flips the switch back under _filling so the rollback does not trigger another save.
            _filling = true;
            _aiToggle.SetActive(!want);
            _filling = false;
            Toast(ActivityAUi.T("act.lead.save_err"));
        }
        _aiToggle.SetSensitive(true);
    }

    /// <summary>
    /// Email looks up the autopilot by address. Only a found id enables the switch, shows the row,
    /// and sets it active unless paused. Other channels skip the lookup when the row is hidden.
    /// </summary>
    private async Task LoadRuleAsync()
    {
        if (_email)
        {
            try
            {
                var ap = await _crm.EmailAutopilotOfAsync(CrmA.EmailAddress(_phone));
                if (ap.Id is { } id)
                {
                    _emailAp = id;
                    _filling = true;
                    _aiToggle.SetActive(!ap.Paused);
                    _filling = false;
                    _aiToggle.SetSensitive(true);
                    _aiRow.SetVisible(true);
                }
            }
            catch (ApiException) { }
            return;
        }
        if (!_aiRow.GetVisible()) return;
        try
        {
            _rule = await _crm.RuleOfAsync(_digits);
            _filling = true;
            // Active unless the rule exists and AiEnabled is explicitly false. No rule, or a null
            // flag, shows the AI as on.
            _aiToggle.SetActive((_rule?.AiEnabled ?? true) != false);
            _filling = false;
        }
        catch (ApiException) { }
        // Re-enabled even after a failed lookup, so the user can still set the flag.
        _aiToggle.SetSensitive(true);
    }

    /// <summary>SPA'daki İstemci/Öğren sekmesi: 2 kart,
    /// Öğren'de açıklama + canlı "ne biliyor" + son güncelleme.</summary>
    private readonly ToggleButton _tabI = ToggleButton.New(), _tabL = ToggleButton.New();
    /// <summary>
    /// _paneI holds the instruction editor and _paneL the learning view. Tab shows one of them, and
    /// _learnQuiet mutes the learning switch the same way _filling mutes the AI switch.
    /// </summary>
    private readonly Box _paneI = Box.New(Orientation.Vertical, 6), _paneL = Box.New(Orientation.Vertical, 8);
    private readonly Switch _learnOn = Switch.New();
    private readonly Box _learnMem = Box.New(Orientation.Vertical, 4);
    private readonly Label _learnWhen = Label.New("");
    private bool _learnQuiet;
    /// <summary>
    /// Sets both tab buttons and both panes explicitly, so the state is consistent whichever tab
    /// fired.
    /// </summary>
    private void Tab(bool learn)
    {
        _tabI.SetActive(!learn);
        _tabL.SetActive(learn);
        _paneI.SetVisible(!learn);
        _paneL.SetVisible(learn);
    }

    /// <summary>
    /// Shows "…" while fetching. An ApiException is treated as learning off with empty memory. The
    /// memory is grouped by ContactLearnService.Timeline, and each group gets a heading (falling
    /// back to the "about" text) and one wrapped line per item.
    /// </summary>
    private async Task LoadLearnAsync()
    {
        Clear(_learnMem);
        _learnMem.Append(ActivityAUi.Label("…", "ory-b-muted2"));
        _learnWhen.SetText("");
        ContactLearnState s;
        try { s = await new ContactLearnService(Services.Api).GetAsync(_phone); }
        catch (ApiException) { s = new ContactLearnState(false, "", null); }
        _learnQuiet = true;
        _learnOn.SetActive(s.On);
        _learnQuiet = false;
        Clear(_learnMem);
        var groups = ContactLearnService.Timeline(s.Memory);
        if (groups.Count == 0)
        {
            _learnMem.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.l_empty"), "ory-b-muted2", true));
            return;
        }
        foreach (var g in groups)
        {
            var sec = Box.New(Orientation.Vertical, 6);
            sec.AddCssClass("ory-learn-sec");
            sec.Append(ActivityAUi.Label(ContactLearnService.Label(g, ActivityAUi.L) ?? ActivityAUi.T("act.conv.l_about"), "ory-learn-when"));
            foreach (var li in g.Items)
            {
                string tag = "";
                // Only DONE and PENDING get a status tag, green or amber, with the optional name
                // after a middle dot.
                if (li.Status is "DONE" or "PENDING")
                {
                    string c = li.Status == "DONE" ? "#16a34a" : "#f59e0b";
                    string word = ActivityAUi.T(li.Status == "DONE" ? "act.conv.l_done" : "act.conv.l_pending");
                    string label = word + (li.Who is { } w ? " · " + w : "");
                    tag = $"  <span foreground=\"{c}\" weight=\"bold\" size=\"small\">{GLib.Functions.MarkupEscapeText(label, -1)}</span>";
                }
                var line = Label.New(null);
                // Item text and tag label are markup-escaped before SetMarkup, so stray angle
                // brackets or ampersands show as text. Only the span attributes come from
                // constants.
                line.SetMarkup(GLib.Functions.MarkupEscapeText(li.Text, -1) + tag);
                line.SetWrap(true);
                line.SetXalign(0);
                line.AddCssClass("ory-learn-item");
                sec.Append(line);
            }
            _learnMem.Append(sec);
        }
        // The update line is set only when UpdatedAt is non-empty, with {d} replaced by the
        // formatted date.
        if (s.UpdatedAt is { Length: > 0 } at)
            _learnWhen.SetText(ActivityAUi.T("act.conv.l_updated").Replace("{d}", ActivityBText.DateTimeText(at)));
    }

    // ---- brain
    private void BrainRow()
    {
        _brainRow.AddCssClass("ory-aa-airow");
        var tabs = Box.New(Orientation.Horizontal, 6);
        tabs.SetHomogeneous(true);
        _tabI.SetLabel(ActivityAUi.T("act.conv.l_tab_i"));
        _tabL.SetLabel(ActivityAUi.T("act.conv.l_tab_l"));
        _tabL.SetGroup(_tabI);
        _tabI.OnToggled += (_, _) => { if (_tabI.GetActive()) Tab(false); };
        _tabL.OnToggled += (_, _) => { if (_tabL.GetActive()) Tab(true); };
        tabs.Append(_tabI);
        tabs.Append(_tabL);
        _brainRow.Append(tabs);
        _brainRow.Append(_paneI);
        _brainRow.Append(_paneL);

        // Öğren paneli
        var sw = Box.New(Orientation.Horizontal, 12);
        sw.AddCssClass("ory-learn-switch");
        var swt = Box.New(Orientation.Vertical, 3);
        swt.SetHexpand(true);
        swt.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.l_tab_l"), "ory-aa-strong"));
        swt.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.l_hint"), "ory-b-muted2", true));
        sw.Append(swt);
        _learnOn.SetValign(Align.Center);
        _learnOn.OnStateSet += (sender, e) =>
        {
            if (_learnQuiet) return false;
            var want = e.State;
            _ = SetLearnAsync(want);
            return false;
        };
        sw.Append(_learnOn);
        _paneL.Append(sw);
        _paneL.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.l_what"), "ory-aa-strong"));
        _paneL.Append(_learnMem);
        _learnWhen.AddCssClass("ory-b-muted2");
        _learnWhen.SetXalign(0);
        _paneL.Append(_learnWhen);

        _paneI.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.brain"), "ory-aa-strong"));
        // Area returns the wrapping widget and the inner text view. The view is kept so OpenBrain
        // and save can read and write it.
        var (wrap, tv) = ActivityAUi.Area("", 88, ActivityAUi.T("act.conv.brain_ph"));
        _brainText = tv;
        _paneI.Append(wrap);
        var acts = Box.New(Orientation.Horizontal, 8);
        acts.SetHalign(Align.End);
        var cancel = ActivityAUi.Btn(ActivityAUi.T("act.conv.cancel"), null, "ghost");
        // Hides without saving. The next OpenBrain reloads the text from _rule, so the edits are
        // lost.
        cancel.OnClicked += (_, _) => _brainRow.SetVisible(false);
        var save = ActivityAUi.Btn(ActivityAUi.T("act.conv.save"), null, "primary");
        save.OnClicked += async (_, _) =>
        {
            save.SetSensitive(false);
            try
            {
                // aiEnabled is null for an existing rule, which leaves its AI flag unchanged, and
                // true for a new rule. The instructions are the trimmed editor text.
                _rule = (await _crm.SaveRuleAsync(_rule, _digits, _name,
                            _rule != null ? null : true, ActivityAUi.Text(_brainText).Trim())) ?? _rule;
                _brainRow.SetVisible(false);
                Toast(ActivityAUi.T("act.conv.saved"));
            }
            catch (ApiException) { Toast(ActivityAUi.T("act.lead.save_err")); }
            save.SetSensitive(true);
        };
        acts.Append(cancel);
        acts.Append(save);
        _paneI.Append(acts);
        _brainRow.SetVisible(false);
    }

    /// <summary>
    /// Disables the switch during the request. On an ApiException it flips the switch back quietly
    /// and shows an error toast.
    /// </summary>
    private async Task SetLearnAsync(bool want)
    {
        _learnOn.SetSensitive(false);
        try
        {
            await new ContactLearnService(Services.Api).SetAsync(_phone, want);
            Toast(ActivityAUi.T("act.conv.saved"));
        }
        catch (ApiException)
        {
            _learnQuiet = true;
            _learnOn.SetActive(!want);
            _learnQuiet = false;
            Toast(ActivityAUi.T("act.lead.save_err"));
        }
        _learnOn.SetSensitive(true);
    }

    /// <summary>
    /// Fills the editor from the rule, shows the row on the instruction tab, and refreshes learning
    /// data in the background while the editor takes focus.
    /// </summary>
    private void OpenBrain()
    {
        _brainText.GetBuffer().SetText(_rule?.Instructions ?? "", -1);
        _brainRow.SetVisible(true);
        Tab(false);
        LoadLearnAsync();
        _brainText.GrabFocus();
    }

    // ---- messages
    private async Task Load(bool silent = false, int tries = 0)
    {
        try
        {
            var d = await _crm.ConversationAsync(_phone);
            if (!string.IsNullOrEmpty(d.PhoneDisplay) && !_numSet
                && !Regex.IsMatch(_phone, @"^[a-z]+:", RegexOptions.IgnoreCase))
            {
                _numSet = true;
                SetIdent(d.PhoneDisplay);
            }
            // The visitor suffix is appended once, and only for web chats.
            if (d.Visitor is { } v && !_visSet && Channel == "web")
            {
                _visSet = true;
                _identText.SetText(_identText.GetText() + VisitorText(v));
            }
            var msgs = d.Messages ?? [];
            // Signature of every message's time, role, content and kind. An unchanged list returns
            // before clearing, so a poll with no news leaves widgets and scroll position
            // untouched.
            var sig = string.Join('|', msgs.Select(m => $"{m.Ts}~{m.Role}~{m.Content}~{m.Kind}"));
            if (sig == _last) return;
            var adj = _scroll.GetVadjustment()!;
            // Measured before the redraw. For example upper 1000, value 600 and page 350 leave 50
            // px below, which is under 80, so the reader counts as at the bottom.
            bool atEnd = adj.GetUpper() - adj.GetValue() - adj.GetPageSize() < 80;
            _last = sig;
            Clear(_msgs);
            if (msgs.Count == 0)
            {
                // SPA aynı zamanda "-" basar (her sekmede sabit; ActivityConvPane)
                var dashL = ActivityAUi.Label("-", "ory-aa-dash");
                dashL.SetXalign(0.5f);
                dashL.SetMarginTop(24);
                _msgs.Append(dashL);
                return;
            }
            string day = "";
            foreach (var m in msgs)
            {
                // Messages with time 0 get no day separator and stay under the current day.
                if (m.Ts > 0)
                {
                    var dl = DayLabel(m.Ts);
                    if (dl != day)
                    {
                        day = dl;
                        var sep = ActivityAUi.Label(dl, "ory-aa-day");
                        sep.SetHalign(Align.Center);
                        sep.SetMarginTop(12);
                        sep.SetMarginBottom(8);
                        _msgs.Append(sep);
                    }
                }
                _msgs.Append(Bubble(m));
            }
            // A normal load always scrolls to the end. A poll only does so if the reader was
            // already near the bottom.
            if (!silent || atEnd) ScrollEnd();
        }
        catch (ApiException e) when (!e.SignedOut)
        {
            if (tries < 5)
            {
                await Task.Delay(1500);
                await Load(silent, tries + 1);
                return;
            }
            if (silent) return;           // silent düşmelerinde eski mesaj ekranı kalsın
            Clear(_msgs);
            var box = Box.New(Orientation.Vertical, 6);
            box.SetHalign(Align.Center);
            box.SetMarginTop(24);
            box.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.load_fail"), "ory-aa-muted"));
            var btn = Button.NewWithLabel("↻ " + ActivityAUi.T("act.conv.retry"));
            btn.AddCssClass("ory-aa-media");
            btn.OnClicked += async (_, _) => await Load();
            box.Append(btn);
            _msgs.Append(box);
        }
        catch (ApiException)
        {
            // A signed-out ApiException reaches this catch and stops the poll.
            Stop();                        // oturumsuz: döngü olmasın
        }
    }

    /// <summary>
    /// Runs at idle priority 200, after layout has updated the adjustment's upper bound. Returning
    /// false makes it run once.
    /// </summary>
    private void ScrollEnd()
        => GLib.Functions.IdleAdd(200, () =>
        {
            var adj = _scroll.GetVadjustment()!;
            adj.SetValue(adj.GetUpper());
            return false;
        });

    /// <summary>
    /// Builds a suffix that starts with " · " so it can be appended straight to the identity text,
    /// or an empty string when nothing is known.
    /// </summary>
    private static string VisitorText(ConvVisitor v)
    {
        var parts = new List<string>();
        var cc = (v.Country ?? "").ToUpperInvariant();
        if (cc.Length == 2 && cc.All(char.IsAsciiLetterUpper) && cc != "XX" && cc != "T1")
        {
            // Each letter becomes a regional indicator symbol offset from U+1F1E6. For example
            // "fr" becomes "FR", then U+1F1EB and U+1F1F7, which render as a flag. The country
            // name falls back to the code.
            var flag = char.ConvertFromUtf32(0x1F1E6 + cc[0] - 'A') + char.ConvertFromUtf32(0x1F1E6 + cc[1] - 'A');
            parts.Add(flag + " " + (AiProfileService.CountryName(cc, ActivityAUi.L) ?? cc));
        }
        if (!string.IsNullOrEmpty(v.Ip)) parts.Add(v.Ip);
        if (!string.IsNullOrEmpty(v.Origin))
        {
            // Origins starting with "lp-chat" become the voice or chat label depending on "voice";
            // any other origin is the bubble label.
            string src = v.Origin.StartsWith("lp-chat", StringComparison.Ordinal)
                ? ActivityAUi.T(v.Origin.Contains("voice", StringComparison.Ordinal) ? "act.conv.o_lpvoice" : "act.conv.o_lpchat")
                : ActivityAUi.T("act.conv.o_bubble");
            string page = "";
            // Only an absolute URI gives a page. It becomes host plus path with trailing slashes
            // trimmed and is cut to 48 characters.
            if (Uri.TryCreate(v.Page, UriKind.Absolute, out var u))
                page = (u.Host + u.AbsolutePath).TrimEnd('/');
            if (page.Length > 48) page = page[..48];
            parts.Add(ActivityAUi.T("act.conv.origin") + ": " + src + (page.Length > 0 ? " (" + page + ")" : ""));
        }
        if (!string.IsNullOrEmpty(v.Customer))
            parts.Add(ActivityAUi.T("act.conv.o_customer") + ": " + v.Customer
                + (string.IsNullOrEmpty(v.Plan) ? "" : " · " + v.Plan.Replace('_', ' ')));
        return parts.Count > 0 ? " · " + string.Join(" · ", parts) : "";
    }

    /// <summary>
    /// Compares local calendar dates. Today and yesterday get words, and anything else is formatted
    /// dd/MM/yyyy in the invariant culture.
    /// </summary>
    private static string DayLabel(long ts)
    {
        var dt = DateTimeOffset.FromUnixTimeSeconds(ts).LocalDateTime.Date;
        if (dt == DateTime.Today) return ActivityAUi.T("act.conv.today");
        if (dt == DateTime.Today.AddDays(-1)) return ActivityAUi.T("act.conv.yesterday");
        return dt.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Plain text → Pango markup with tappable links.</summary>
    private static Label Body(string text)
    {
        // Escapes first, then links URLs. The pattern stops at whitespace or "&" but continues
        // over escaped "&amp;" pieces, so a query string stays one link, while "&lt;" or "&quot;"
        // end it.
        var markup = Regex.Replace(GLib.Functions.MarkupEscapeText(text, -1),
            @"https?://[^\s&]+(?:&amp;[^\s&]+)*",
            m => $"<a href=\"{m.Value}\">{m.Value}</a>");
        var l = Label.New("");
        l.SetMarkup(markup);
        l.SetWrap(true);
        l.SetWrapMode(Pango.WrapMode.WordChar);
        l.SetXalign(0);
        l.SetSelectable(true);
        l.SetMaxWidthChars(56);
        return l;
    }

    /// <summary>
    /// Outgoing and incoming bubbles differ in class and alignment. Messages by "clair" get a
    /// header with the session's AI name, or "IA" when that is empty.
    /// </summary>
    private Widget Bubble(ConvMessage m)
    {
        bool mine = m.Mine;
        var b = Box.New(Orientation.Vertical, 5);
        b.AddCssClass(mine ? "ory-aa-out" : "ory-aa-in");
        b.SetHalign(mine ? Align.End : Align.Start);
        b.SetMarginTop(4);
        b.SetMarginBottom(4);
        if (m.By == "clair")
            b.Append(ActivityAUi.Label("🤖 " + (Services.Session.Me?.AiName is { Length: > 0 } a ? a : "IA"), "ory-aa-clair"));
        var text = (m.Content ?? "").Trim();
        switch (m.Kind)
        {
            case "image":
            case "sticker":
                b.Append(MediaImage(m));
                if (text.Length > 0) b.Append(Body(text));
                break;
            case "audio":
                b.Append(MediaLink("\uF04B", "🎙️ " + ActivityAUi.T("act.conv.listen"), async btn => await PlayAsync(m.Mid, btn)));
                break;
            case "video":
                b.Append(MediaLink("\uF144", "🎬 " + ActivityAUi.T("act.conv.video"), async btn => await OpenFileAsync(m, btn, video: true)));
                if (text.Length > 0) b.Append(Body(text));
                break;
            case "document":
                // Sizes over 1048576 bytes show as MB with one decimal in the current culture,
                // others as KB with a minimum of 1. For example 2621440 gives "2.5 MB" and 500
                // gives "1 KB".
                var size = m.Size is > 0 ? (m.Size > 1048576 ? $"{m.Size / 1048576.0:0.0} MB" : $"{Math.Max(1, m.Size.Value / 1024)} KB") : "";
                b.Append(MediaLink("\uF15C", (m.Name ?? "file") + (size.Length > 0 ? "  " + size : ""), async btn => await OpenFileAsync(m, btn, video: false)));
                if (text.Length > 0) b.Append(Body(text));
                break;
            default:
                // Email bodies starting with the envelope mark show their first line in bold as a
                // heading and the rest as body. Without a newline after position 0, the whole text
                // is bold.
                if (m.Channel == "email" && text.StartsWith("✉️", StringComparison.Ordinal))
                {
                    int nl = text.IndexOf('\n', StringComparison.Ordinal);
                    b.Append(ActivityAUi.Label(nl > 0 ? text[..nl] : text, "ory-aa-strong", true));
                    if (nl > 0) b.Append(Body(text[nl..].TrimStart()));
                }
                else
                    b.Append(Body(m.Content ?? ""));
                break;
        }
        if (m.Ts > 0)
        {
            // The time is the local clock time of the Unix seconds stamp, in HH:mm.
            var t = ActivityAUi.Label(DateTimeOffset.FromUnixTimeSeconds(m.Ts).LocalDateTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), "ory-aa-time");
            t.SetXalign(1);
            b.Append(t);
        }
        return b;
    }

    /// <summary>
    /// The click callback receives the button itself, so the media handlers can dim it while they
    /// load.
    /// </summary>
    private static Button MediaLink(string glyph, string text, Func<Button, Task> click)
    {
        var row = Box.New(Orientation.Horizontal, 6);
        row.Append(Ui.Fa(glyph, 11));
        var l = Label.New(text);
        l.SetWrap(true);
        row.Append(l);
        var b = Button.New();
        b.SetChild(row);
        b.AddCssClass("ory-aa-media");
        b.SetHalign(Align.Start);
        b.OnClicked += async (_, _) => await click(b);
        return b;
    }

    private Widget MediaImage(ConvMessage m)
    {
        var host = Box.New(Orientation.Vertical, 0);
        // A decodable thumbnail becomes a 220 px wide picture with height kept in proportion;
        // Math.Max avoids dividing by zero. For example 400×300 gives 165. Clicking it loads the
        // full image into the same picture.
        if (!string.IsNullOrEmpty(m.Thumb))
        {
            var tex = ActivityAUi.Texture(Convert.FromBase64String(m.Thumb));
            if (tex != null)
            {
                var pic = Picture.NewForPaintable(tex);
                pic.SetSizeRequest(220, (int)(220.0 * tex.GetHeight() / Math.Max(1, tex.GetWidth())));
                pic.SetContentFit(ContentFit.Contain);
                var btn = Button.New();
                btn.SetChild(pic);
                btn.AddCssClass("ory-aa-media");
                btn.SetTooltipText(ActivityAUi.T("act.conv.view"));
                btn.OnClicked += async (_, _) => await FullImageAsync(m.Mid, pic, btn);
                host.Append(btn);
                return host;
            }
        }
        // Without a usable thumbnail, a link button loads the full image and, on success, replaces
        // the host's contents with it.
        host.Append(MediaLink("\uF03E", m.Kind == "sticker" ? "🗒️ " + ActivityAUi.T("act.conv.sticker") : "🖼️ " + ActivityAUi.T("act.conv.view"),
            async btn =>
            {
                var pic = Picture.New();
                if (await FullImageAsync(m.Mid, pic, btn))
                {
                    Clear(host);
                    host.Append(pic);
                }
            }));
        return host;
    }

    private async Task<bool> FullImageAsync(string? mid, Picture pic, Button b)
    {
        // Returns false without a message id. The button is dimmed to 0.6 during the fetch.
        if (string.IsNullOrEmpty(mid)) return false;
        b.SetOpacity(0.6);
        try
        {
            var media = await _crm.MediaAsync(mid);
            Gdk.Texture? tex = null;
            if ((media.MimeType ?? "").StartsWith("image/", StringComparison.Ordinal) && media.Base64 != null)
                tex = ActivityAUi.Texture(Convert.FromBase64String(media.Base64));
            // Missing or non-image data throws FormatException so it shares the error path below.
            if (tex == null) throw new FormatException();
            pic.SetPaintable(tex);
            pic.SetSizeRequest(260, (int)(260.0 * tex.GetHeight() / Math.Max(1, tex.GetWidth())));
            // After a full image is shown the button stops taking clicks, so it is not fetched
            // again.
            b.SetCanTarget(false);
            b.SetOpacity(1);
            return true;
        }
        catch (Exception e) when (e is ApiException or FormatException)
        {
            b.SetOpacity(1);
            Toast(ActivityAUi.T("act.conv.no_media"));
            return false;
        }
    }

    /// <summary>
    /// Returns without a message id. Missing data decodes to an empty array and is passed on; the
    /// file extension comes from the reported MIME type.
    /// </summary>
    private async Task PlayAsync(string? mid, Button b)
    {
        if (string.IsNullOrEmpty(mid)) return;
        b.SetOpacity(0.6);
        try
        {
            var media = await _crm.MediaAsync(mid);
            var bytes = Convert.FromBase64String(media.Base64 ?? "");
            _player?.SetPlaying(false);
            _player = AudioFiles.Media(bytes, AudioFiles.Ext(media.MimeType));
            _player.Play();
        }
        catch (Exception e) when (e is ApiException or FormatException or GLib.GException)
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
            if (video && (media.MimeType ?? "").StartsWith("video/", StringComparison.Ordinal))
            {
                // Takes the MIME subtype without parameters. For example "video/webm;codecs=vp9"
                // gives "webm".
                var ext = (media.MimeType ?? "video/mp4").Split('/')[1].Split(';')[0];
                var path = Path.Combine(Path.GetTempPath(), "telronex-" + m.Mid + "." + ext);
                await File.WriteAllBytesAsync(path, bytes);
                ActivityAUi.Launch(b, new Uri(path).AbsoluteUri);
            }
            else
                await ActivityAUi.SaveAsync(b, bytes, m.Name ?? "file");
        }
        catch (Exception e) when (e is ApiException or FormatException or IOException)
        {
            Toast(ActivityAUi.T("act.conv.no_media"));
        }
        b.SetOpacity(1);
    }

    // ---- composer
    private Widget Composer()
    {
        var box = Box.New(Orientation.Vertical, 6);
        box.AddCssClass("ory-aa-composer");
        var row = Box.New(Orientation.Horizontal, 7);
        var att = RoundBtn("\uF0C6", ActivityAUi.T("act.conv.attach"), false);
        att.OnClicked += async (_, _) => await AttachAsync(att);
        row.Append(att);
        bool voice = Channel == "voice";
        _input.SetPlaceholderText(ActivityAUi.T(voice ? "act.conv.voice_ph" : "act.conv.reply_ph"));
        _input.AddCssClass("ory-aa-reply");
        _input.SetHexpand(true);
        _input.SetMaxLength(4096);
        _input.OnActivate += async (_, _) => await SendAsync();
        row.Append(_input);
        var mic = RoundBtn("\uF130", ActivityAUi.T("act.conv.vn_mic"), false);
        mic.OnClicked += async (_, _) => await VoiceNoteAsync(mic);
        row.Append(mic);
        var send = RoundBtn("\uF1D8", ActivityAUi.T("act.conv.send"), true);
        send.OnClicked += async (_, _) => await SendAsync();
        row.Append(send);
        box.Append(row);
        _hint.SetText(ActivityAUi.T(voice ? "act.conv.voice_hint"
                    : _phone.StartsWith("fb:", StringComparison.Ordinal) ? "act.conv.hint_fb"
                    : _phone.StartsWith("ig:", StringComparison.Ordinal) ? "act.conv.hint_ig"
                    : _phone.StartsWith("email:", StringComparison.Ordinal) ? "act.conv.hint_email"
                    : "act.conv.hint") + "  ·  " + CostLine());
        _hint.AddCssClass("ory-aa-hint");
        _hint.SetWrap(true);
        box.Append(_hint);
        return box;
    }

    private static Button RoundBtn(string glyph, string name, bool send)
    {
        var b = Button.New();
        b.SetChild(Ui.Fa(glyph, 14));
        b.AddCssClass("ory-aa-round");
        if (send) b.AddCssClass("send");
        b.SetTooltipText(name);
        b.SetValign(Align.Center);
        return b;
    }

    /// <summary>
    /// _hintIdle keeps the hint text to restore after recording. _vnTimer is the counter's source
    /// id, with 0 meaning none.
    /// </summary>
    private readonly Recorder _vn = new();
    private string _hintIdle = "";
    private uint _vnTimer;

    /// <summary>
    /// Shows a sent item at once with the current local time and scrolls to it. The next poll
    /// redraws the whole list when the server's messages change.
    /// </summary>
    private void AddMine(Widget content)
    {
        var b = Box.New(Orientation.Vertical, 5);
        b.AddCssClass("ory-aa-out");
        b.SetHalign(Align.End);
        b.SetMarginTop(4);
        b.SetMarginBottom(4);
        b.Append(content);
        var t = ActivityAUi.Label(DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), "ory-aa-time");
        t.SetXalign(1);
        b.Append(t);
        _msgs.Append(b);
        ScrollEnd();
    }

    /// <summary>Mikrofon basınca kaydet (üstte sayaç), tekrar
    /// basınca bitir ve yolla; çok kısa olanı yollamaz.</summary>
    private async Task VoiceNoteAsync(Button mic)
    {
        if (!_vn.Recording)
        {
            if (!await _vn.StartAsync()) { Toast(ActivityAUi.T("act.conv.vn_mic_err")); return; }
            _hintIdle = _hint.GetText();
            mic.AddCssClass("rec");
            mic.SetChild(Ui.Fa("\uF04D", 14));
            _vnTimer = GLib.Functions.TimeoutAdd(0, 500, () =>
            {
                if (!_vn.Recording) return false;
                var sec = (int)_vn.Elapsed.TotalSeconds;
                _hint.SetText("🔴 " + ActivityAUi.T("act.conv.vn_rec") + " · "
                              + (sec / 60) + ":" + (sec % 60).ToString("00"));
                // At the maximum length it calls itself, which takes the stop-and-send branch, and
                // it returns false so the counter ends.
                if (sec >= CrmA.VoiceNoteMaxSeconds) { _ = VoiceNoteAsync(mic); return false; }
                return true;
            });
            return;
        }
        if (_vnTimer != 0) { GLib.Functions.SourceRemove(_vnTimer); _vnTimer = 0; }
        // Stops the recorder and restores the mic icon and hint before deciding whether to send.
        var (wav, length) = _vn.Stop();
        mic.RemoveCssClass("rec");
        mic.SetChild(Ui.Fa("\uF130", 14));
        _hint.SetText(_hintIdle);
        // Recordings shorter than the minimum are dropped without a message. Those over the byte
        // limit are refused with a toast.
        if (length.TotalSeconds < CrmA.VoiceNoteMinSeconds) return;           // yanlış dokunuş
        if (wav.Length > CrmA.VoiceNoteMaxBytes) { Toast(ActivityAUi.T("act.conv.vn_too_big")); return; }
        var phone = _phone;
        try
        {
            await _crm.SendVoiceNoteAsync(phone, wav);
            if (phone == _phone)
                AddMine(Body("🎙️ " + ActivityAUi.T("act.conv.vn_sent") + " (" + Math.Round(length.TotalSeconds) + "s)"));
            Toast(ActivityAUi.T("act.conv.vn_sent") + " ✓");
        }
        catch (ApiException e)
        {
            // The no-interactions error shows the cost message; any other ApiException shows the
            // generic send error.
            Toast(Costs.IsNoInteractions(e) ? Strings.Get(ActivityAUi.L, "cost.none") : ActivityAUi.T("act.conv.send_err"));
        }
    }

    private async Task SendAsync()
    {
        // Blank text is ignored. The entry is disabled during the send and cleared only on
        // success, so a failed message can be retried. Focus returns to it in both cases.
        var txt = _input.GetText().Trim();
        if (txt.Length == 0) return;
        _input.SetSensitive(false);
        try
        {
            await _crm.SendAsync(_phone, txt);
            AddMine(Body(txt));
            _input.SetText("");
        }
        catch (ApiException e)
        {
            Toast(Costs.IsNoInteractions(e) ? Strings.Get(ActivityAUi.L, "cost.none") : ActivityAUi.T("act.conv.send_err"));
        }
        _input.SetSensitive(true);
        _input.GrabFocus();
    }

    /// <summary>
    /// Fills {t} and {m} with the costs of "reply_text" and "reply_media", with 1 and 3 passed as
    /// the second argument of Costs.Get, formatted in the invariant culture.
    /// </summary>
    private static string CostLine() =>
        Strings.Get(ActivityAUi.L, "cost.composer")
            .Replace("{t}", Costs.Get("reply_text", 1).ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{m}", Costs.Get("reply_media", 3).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Accepts up to five files. If any file is over 20 MiB (20971520 bytes), the whole batch is
    /// rejected before anything is sent.
    /// </summary>
    private async Task AttachAsync(Widget from)
    {
        var picks = await ActivityAUi.PickAsync(from, multiple: true);
        if (picks.Count == 0) return;
        if (picks.Count > 5) { Toast(ActivityAUi.T("act.conv.max_files")); return; }
        var infos = picks.Select(p => new FileInfo(p)).ToList();
        if (infos.Any(f => f.Length > 20 * 1024 * 1024))
        {
            Toast(ActivityAUi.T("act.conv.too_big"));
            return;
        }
        // The entry text becomes the caption of the first file only. Files are then read and sent
        // one at a time, in order.
        var caption = _input.GetText().Trim();
        var phone = _phone;
        for (int i = 0; i < infos.Count; i++)
        {
            var f = infos[i];
            byte[] bytes;
            // A file that cannot be read is logged, shown as a send error, and skipped; the rest
            // still go.
            try { bytes = await File.ReadAllBytesAsync(f.FullName); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine("conversation file read: " + e.Message);
                Toast(ActivityAUi.T("act.conv.send_err"));
                continue;
            }
            var mime = Attachments.MimeOf(f.Name);
            try
            {
                await _crm.SendFileAsync(phone, bytes, mime, f.Name, i == 0 ? caption : "");
                var content = Box.New(Orientation.Vertical, 5);
                // A decodable image shows a proportional 220 px preview. Other files show an icon
                // and the file name.
                if (mime.StartsWith("image/", StringComparison.Ordinal) && ActivityAUi.Texture(bytes) is { } tex)
                {
                    var pic = Picture.NewForPaintable(tex);
                    pic.SetSizeRequest(220, (int)(220.0 * tex.GetHeight() / Math.Max(1, tex.GetWidth())));
                    content.Append(pic);
                }
                else
                {
                    var r = Box.New(Orientation.Horizontal, 8);
                    var fi = Ui.Fa("\uF15C", 16); fi.AddCssClass("ory-accent");
                    r.Append(fi);
                    r.Append(ActivityAUi.Label(f.Name, "ory-aa-bold", true));
                    content.Append(r);
                }
                // The entry is cleared only after the captioned first file is sent, so a failed
                // first send keeps the caption.
                if (i == 0 && caption.Length > 0)
                {
                    content.Append(Body(caption));
                    _input.SetText("");
                }
                AddMine(content);
                // The "file sent" toast appears only when the last file in the list succeeds.
                if (i == infos.Count - 1) Toast(ActivityAUi.T("act.conv.file_sent") + " ✓");
            }
            catch (ApiException e)
            {
                Toast(Costs.IsNoInteractions(e) ? Strings.Get(ActivityAUi.L, "cost.none") : ActivityAUi.T("act.conv.send_err"));
            }
        }
    }
}
