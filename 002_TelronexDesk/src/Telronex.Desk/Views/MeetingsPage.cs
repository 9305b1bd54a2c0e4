/*
 * Builds the meetings panel and keeps it current while it is shown. Build stacks these sections
 * top to bottom: a header, an in-progress block, a live-join card beside a new-meeting card, the
 * upcoming card, an empty-state box, and a recorded list with a detail pane. Open starts loading
 * the lists, starts a single 3-second poller and, if the path names one, opens a scheduled
 * meeting. Each poll passes the live sessions and the cached upcoming list through
 * MeetingsService.InProgress. The ids it returns keep a meeting out of the upcoming card while it
 * runs, and the end of a session triggers a reload. The AI name reported by the poll replaces {a}
 * in the translated texts.
 */
using Telronex.Core.Meetings;

namespace Telronex.Desk.Views;

/// <summary>Meetings: send the AI into a live call, follow its sessions, and list the
/// scheduled and recorded meetings.</summary>
internal sealed partial class MeetingsPage : IPanelPage
{
  private static Core.I18n.Lang L => TelronexApp.Lang;
  /// <summary>
  /// Keys are prefixed with "meet.", so T("bt_go") looks up "meet.bt_go" in the current language.
  /// </summary>
  private static string T(string key) => Core.I18n.Strings.Get(L, "meet." + key);
    /// <summary>
    /// The toast overlay is the root widget and wraps the scroller that holds _page, so toasts
    /// float above every section.
    /// </summary>
    public Gtk.Widget Widget => _toasts;

  private readonly MeetingsService _svc = new(Services.Api);
  /// <summary>
  /// Takes a page name and a path; LeadLinks calls it with "activity" and the lead's path.
  /// </summary>
  private readonly Action<string, string> _openPage;   // opens a lead's activity page
  private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
  private readonly Gtk.Box _page = PanelKit.VBox(18);
  private readonly Gtk.Box _live = PanelKit.VBox(6);
  private readonly Gtk.Box _upcoming = PanelKit.VBox(0);
  /// <summary>
  /// Assigned in the constructor because it wraps _upcoming through Card and T.
  /// </summary>
  private readonly Gtk.Box _upcomingCard;                    // scheduled meetings
  private readonly Gtk.Box _emptyBox = PanelKit.VBox(8);
  private readonly Gtk.Label _emptyText = Ui.Label("", "ory-cmb-muted", wrap: true);
  private readonly Gtk.Box _recorded = Gtk.Box.New(Gtk.Orientation.Horizontal, 18);
  private readonly Gtk.Box _list = PanelKit.VBox(6);
  private readonly Gtk.Box _detail = PanelKit.VBox(14);
  private readonly Gtk.SearchEntry _search = Gtk.SearchEntry.New();
  private readonly Gtk.Label _sub = Ui.Label("", "ory-cmb-sub", wrap: true);
  private readonly Gtk.Label _nowTitle = Ui.Label("", "ory-cmb-cyan");
  private readonly Gtk.Label _nowText = Ui.Label("", "ory-cmb-muted", wrap: true);
  private readonly Gtk.Box _inprogList = PanelKit.VBox(0);
  private readonly Gtk.Box _inprog = PanelKit.VBox(6);
  private readonly Gtk.Box _ext = PanelKit.VBox(8);
  private readonly Gtk.Box _gacc = PanelKit.VBox(0);
  /// <summary>
  /// True while LiveLoopAsync runs; Open checks it so reopening the page never starts a second
  /// poller.
  /// </summary>
  private bool _looping;
  /// <summary>
  /// Whether the previous poll saw any session, so a change from some sessions to none can be
  /// detected.
  /// </summary>
  private bool _hadLive;
  private AiGoogleState _gst;
  private Func<Task>? _pendingAi;
  private List<MeetingSummary> _items = new();
  private List<ScheduledMeeting> _upAll = new();
  /// <summary>
  /// Ids of scheduled meetings that InProgress reported as running now; DrawUpcoming leaves them
  /// out.
  /// </summary>
  private HashSet<long> _nowIds = new();
  /// <summary>
  /// The upcoming count after filtering, read by LoadAsync to decide whether the empty state shows.
  /// </summary>
  private int _upcomingCount;
  /// <summary>
  /// The meeting currently shown in the detail pane; LoadAsync keeps it open while it is still
  /// listed.
  /// </summary>
  private Meeting? _cur;
  /// <summary>
  /// Default AI name, used until a live poll reports a different non-empty one.
  /// </summary>
  private string _ai = "TELRONEX";

  public MeetingsPage(Action<string, string> openPage)
  {
    _openPage = openPage;
    Ui.Margins(_page, 28, 32, 40, 40);
    _toasts.SetChild(PanelKit.Scroller(_page, maxWidth: 1180));
    // Hidden until DrawUpcoming finds at least one meeting that is not in progress.
    _upcomingCard = Card("\uF133", T("upt_h"), _upcoming, "regular");   // calendar-days
    _upcomingCard.SetVisible(false);
    // Build appends sections in display order, so reordering its Append calls reorders the page.
    Build();
  }

  public void Open(string path)
  {
    // Not awaited: it returns at its first await, so the rest of Open runs while the lists load.
    LoadAsync();                                               // lists load once, not every tick
    if (!_looping) LiveLoopAsync();                            // and never more than one poller.
    PaintExtension();
    // The Google state is fetched only when MeetingsService.RemoteScreenApproved is set.
    if (MeetingsService.RemoteScreenApproved) AiGoogleAsync();
    // A null path is matched as empty. For "meetings/42" or "reunioes/42", idPath is 42 and
    // ShowScheduledAsync(42) runs; without a match, no meeting opens.
    var seg = System.Text.RegularExpressions.Regex.Match(path ?? "", "(?:reunioes|meetings)/([0-9]+)");
    if (seg.Success && long.TryParse(seg.Groups[1].Value, out var idPath)) ShowScheduledAsync(idPath);
  }

  private void Toast(string text)
  {
    var t = Adw.Toast.New(text);
    t.SetTimeout(3);
    _toasts.AddToast(t);
  }

  private void Browse(string url) => PanelKit.OpenUrl(_page, url);

  /// <summary>Fills in the AI's name (<c>{a}</c>).</summary>
  private string A(string s) => s.Replace("{a}", _ai);

    // ---- shell -------------------------------------------
    private static Gtk.Box Card(string glyph, string title, Gtk.Widget content, string font = "solid")
    {
        var b = PanelKit.VBox(12);
        b.AddCssClass("ory-cmb-section");
        // The title is uppercased with the current culture before it is paired with its icon in
        // the header row.
        var head = Ui.Label(title.ToUpper(System.Globalization.CultureInfo.CurrentCulture), "ory-cmb-cyan", wrap: true);
        b.Append(PanelKit.Row(8, PanelKit.Icon(glyph, 12, "ory-cmb-cyanicon", font), head));
        b.Append(content);
        return b;
    }

    private void Build()
    {
        // ---- Header ----
        var head = PanelKit.VBox(6); head.SetHexpand(true);
        head.Append(PanelKit.Row(10, PanelKit.Icon("\uF590", 20, "ory-cmb-accent", "solid"),
            Ui.Label(T("t_h1"), "ory-cmb-h1")));
        head.Append(_sub);
        // The header's right-hand column is the _ext box, asked for 400 px of width and its
        // natural height (-1).
        var googCard = _ext;
        googCard.SetSizeRequest(400, -1);
        _page.Append(PanelKit.Row(18, head, googCard));

    _gacc.SetVisible(false);
    _page.Append(_gacc);

    // ---- Reunião(ões) agendada(s) em andamento agora (live) ----------
    _inprog.AddCssClass("ory-cmb-inprog");
    var inprogHead = Ui.Label(T("now_h"), "ory-cmb-inprog-h");
    inprogHead.SetXalign(0);
    _inprog.Append(PanelKit.Row(8, Ui.Label("●", "ory-cmb-rec"), inprogHead));
    _inprog.Append(_inprogList);
    // Hidden until DrawInProgress receives at least one row.
    _inprog.SetVisible(false);
    _page.Append(_inprog);

    // ---- Live: join a meeting now (hero) ----
    var liveCard = PanelKit.VBox(12);
    liveCard.AddCssClass("ory-cmb-section");
    liveCard.Append(PanelKit.Row(8, PanelKit.Icon("\uF234", 12, "ory-cmb-cyanicon", "solid"), _nowTitle));
    liveCard.Append(_nowText);
    var url = PanelKit.Entry(T(""), "https://meet.google.com/…  ·  zoom.us/…  ·  teams.microsoft.com/…");
    url.SetHexpand(true);
    var go = PanelKit.Primary(T("bt_go"), "\uF234");
    liveCard.Append(PanelKit.Row(8, url, go));
    liveCard.Append(_live);
    go.OnClicked += async (_, _) =>
    {
      var u = url.GetText().Trim();
      // A link that JoinableLink rejects only shows a toast; the service is not contacted.
      if (!MeetingsService.JoinableLink(u)) { Toast(T("bt_need")); return; }
      // Blocked links hand the join to NeedGoogleAsync as a deferred action, and the button is not
      // disabled in that branch.
      if (Blocked(u)) { await NeedGoogleAsync(() => JoinNowAsync(u, url)); return; }
      // Disabled while the join runs so a second click cannot send the AI twice, then enabled
      // again.
      go.SetSensitive(false);
      await JoinNowAsync(u, url);
      go.SetSensitive(true);
    };
    var nc = PanelKit.VBox(12);
    nc.Append(PanelKit.Muted(T("nc_d"), "ory-cmb-muted"));
    var ncBtn = PanelKit.Primary(T("nc_b"), "\uF03D");
    ncBtn.SetHalign(Gtk.Align.Start);
    ncBtn.OnClicked += (_, _) => MeetingDialogAsync(null);
    nc.Append(Ui.WithCost(ncBtn, "crm_create", 3));
    var hero = PanelKit.Row(18, liveCard, Card("\uF03D", T("nc_h"), nc, "solid"));
    // Homogeneous, so the live card and the new-meeting card split the row width equally.
    hero.SetHomogeneous(true);
    _page.Append(hero);

    // ---- Próximas reuniões (scheduled) ----
    _page.Append(_upcomingCard);

    // ---- No meeting recorded yet ----
    _emptyBox.AddCssClass("ory-cmb-section");
    var glyph = PanelKit.Icon("\uF133", 24, "ory-cmb-muted", "regular");
    glyph.SetHalign(Gtk.Align.Center);
    _emptyBox.Append(glyph);
    var emptyT = Ui.Label(T("et_t"), "ory-cmb-h3");
    emptyT.SetXalign(0.5f);
    _emptyBox.Append(emptyT);
    _emptyText.SetXalign(0.5f);
    _emptyText.SetJustify(Gtk.Justification.Center);
    _emptyBox.Append(_emptyText);
    _emptyBox.SetVisible(false);
    _page.Append(_emptyBox);

    // ---- Recorded & analyzed: list + detail ----
    var list = PanelKit.VBox(10);
    _search.SetPlaceholderText(T("t_search"));
    // Each edit redraws from the cached _items, without a new request.
    _search.OnSearchChanged += (_, _) => DrawList();
    list.Append(_search);
    list.Append(_list);
    var lc = Card("\uF133", T("t_list"), list, "regular");
    // The list column asks for 340 px; the detail pane takes the rest because it expands
    // horizontally.
    lc.SetSizeRequest(340, -1);
    _recorded.Append(lc);
    _detail.AddCssClass("ory-cmb-section");
    _detail.SetHexpand(true);
    _recorded.Append(_detail);
    _recorded.SetVisible(false);
    _page.Append(_recorded);

    // Fills the texts with the current _ai; LiveOnceAsync calls PaintAi again when the name
    // changes.
    PaintAi();
  }

  /// <summary>Texts that carry the AI's name.</summary>
  private void PaintAi()
  {
    _sub.SetText(A(T("nc_sub")));
    _nowTitle.SetText(A(T("bt_now")).ToUpper(System.Globalization.CultureInfo.CurrentCulture));
    _nowText.SetText(A(T("bt_d")));
    _emptyText.SetText(A(T("et_d")));
  }

  /// <summary>Polls every 3 s while the page is on screen.</summary>
  private async Task LiveLoopAsync()
  {
    // The body runs at least once, and the root is checked after each 3 s delay. Once the widget
    // leaves its window, GetRoot is null, the loop ends and _looping resets, so the next Open
    // starts a new poller.
    _looping = true;
    do { await LiveOnceAsync(); await Task.Delay(3000); }
      while (_toasts.GetRoot() != null);
    _looping = false;
  }

  private async Task LiveOnceAsync()
  {
    BotLive live;
    // On an API error this whole poll is skipped and nothing is repainted; the next tick tries
    // again.
    try { live = await _svc.LiveAsync(); }
    catch (Telronex.Core.Api.ApiException ex) { Console.Error.WriteLine("meetings live: " + ex.Message); return; }
    // The page repaints only when the reported name is non-empty and differs from the current one.
    if (!string.IsNullOrEmpty(live.AiName) && live.AiName != _ai) { _ai = live.AiName; PaintAi(); PaintGoogle(); }
    // A null session list becomes empty; local time is used to decide which scheduled meetings are
    // running.
    var (rows, sessions, nowIds) = MeetingsService.InProgress(_upAll, live.Sessions ?? new(), DateTime.Now);
    DrawInProgress(rows);
    // meetings that moved in or out of "now" change the upcoming list
    if (!nowIds.SetEquals(_nowIds)) { _nowIds = nowIds; DrawUpcoming(); }
    // The live box is rebuilt from scratch on every successful poll.
    PanelKit.Clear(_live);
    if (sessions.Count == 0)
    {
      // If poll N had sessions and poll N+1 has none, LoadAsync runs once. _hadLive then stays
      // false, so later empty polls do not reload.
      if (_hadLive) LoadAsync();                  // a session just ended
      _hadLive = false;
      return;
    }
    _hadLive = true;
    foreach (var s in sessions)
    {
      // minutes since admission, at least one
      var since = s.AdmittedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      // Example: admitted 150000 ms ago gives 2.5, which Math.Round takes to 2 (ties go to even).
      // 20000 ms gives 0, which is raised to 1. A missing AdmittedAt counts as now, giving 1.
      int mins = (int)Math.Max(1, Math.Round((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - since) / 60000.0));
      // "recording" shows the minutes and "asking" has its own text; any other state reads as
      // joining.
      var badge = s.State == "recording" ? T("bt_rec").Replace("{m}", mins.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : s.State == "asking"    ? T("bt_asking")
                :                          T("bt_joining");
      var info = Ui.Label(A(badge), "ory-cmb-text", wrap: true);
      info.SetHexpand(true);
      var outB = PanelKit.Secondary(T("bt_out"), null);
      // The session key is copied per iteration so each leave button targets its own session.
      var id = s.Key;
      outB.OnClicked += async (_, _) =>
      {
        outB.SetSensitive(false);
        try { await _svc.LeaveAsync(id); }
        catch (Telronex.Core.Api.ApiException ex) { Console.Error.WriteLine("bot leave: " + ex.Message); }
      };
      // Red dot for recording, warning colour for any other state.
      var row = PanelKit.Row(10, Ui.Label("●", s.State == "recording" ? "ory-cmb-rec" : "ory-cmb-warn"), info, outB);
      row.AddCssClass("ory-cmb-livebox");
      _live.Append(row);
    }
  }

  /// <summary>Loads the recorded meetings and the upcoming ones.</summary>
  private async Task LoadAsync()
  {
    // On failure the list is emptied, which hides the recorded section.
    try { _items = await _svc.ListAsync(); }
    catch (Telronex.Core.Api.ApiException ex) { Console.Error.WriteLine("meetings: " + ex.Message); _items = new(); }
    // Awaited before the visibility checks so _upcomingCount reflects this load.
    await UpcomingAsync();
    _recorded.SetVisible(_items.Count > 0);
    // The empty state shows only when there is neither a recorded nor an upcoming meeting.
    _emptyBox.SetVisible(_items.Count == 0 && _upcomingCount == 0);
    DrawList();
    // open the list's first entry unless the current one is still listed
    if (_items.Count > 0 && (_cur == null || _items.All(m => m.Key != _cur.Key))) OpenMeetingAsync(_items[0].Key, false);
  }

  /// <summary>Sends the AI into the call; on success clears the link, says so and
  /// refreshes the live box and the lists.</summary>
  private async Task JoinNowAsync(string u, Gtk.Entry? url)
  {
    var (ok, busy) = await _svc.JoinAsync(u);
    // The link is cleared only when an entry was passed (the in-progress send passes null); both
    // refreshes start without being awaited.
    if (ok) { url?.SetText(""); Toast(A(T("bt_sent"))); LiveOnceAsync(); LoadAsync(); }
    else Toast(A(T(busy ? "bt_busy" : "bt_off")));
  }

  /// <summary>Próximas reuniões: loads the upcoming scheduled meetings.</summary>
  private async Task UpcomingAsync()
  {
    List<ScheduledMeeting> all;
    // Asks for meetings from the current local time onward.
    try { all = await _svc.UpcomingAsync(DateTime.Now); }
    catch (Telronex.Core.Api.ApiException ex) { Console.Error.WriteLine("meetings upcoming: " + ex.Message); return; }
    _upAll = all;
    DrawUpcoming();
  }

  /// <summary>Draws the meetings of <see cref="_upAll"/> that aren't in progress now.</summary>
  private void DrawUpcoming()
  {
    // Prevents a meeting from appearing both in progress and upcoming.
    var list = _upAll.Where(m => !_nowIds.Contains(m.Id)).ToList();
    _upcomingCount = list.Count;
    PanelKit.Clear(_upcoming);
    _upcomingCard.SetVisible(list.Count > 0);
    foreach (var m in list) _upcoming.Append(UpcomingRow(m));
  }

  private void DrawInProgress(List<NowRow> rows)
  {
    PanelKit.Clear(_inprogList);
    _inprog.SetVisible(rows.Count > 0);
    // One timestamp is shared by every row of this draw.
    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    foreach (var r in rows)
    {
      var s = r.Session;
      // with a session: minutes since admission; without one: not joined
      var status = s == null
        ? T("now_no")
        : T("now_rec").Replace("{m}",
            Math.Max(1, (int)Math.Round((now - (s.AdmittedAt ?? now)) / 60000.0))
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
      var inner = PanelKit.VBox(3);
      inner.SetHexpand(true);
      var title = Ui.Label(r.Title, "ory-cmb-row-title", wrap: true);
      title.SetXalign(0);
      inner.Append(title);
      if (r.Meeting is { } m)
      {
        // Blank parts are dropped before joining with " · ". A null or zero Minutes is omitted, so
        // 30 minutes with no attendees gives the time, then " · 30 min".
        var sub = string.Join(" · ", new[] {
          MeetingsService.When(m.Start),
          m.Minutes is > 0 ? m.Minutes + " " + T("t_min") : "",
          m.Attendees ?? "" }.Where(v => !string.IsNullOrEmpty(v)));
        if (sub.Length > 0) inner.Append(PanelKit.Muted(sub, "ory-cmb-muted"));
      }
      inner.Append(PanelKit.Row(6, Ui.Label("●", s != null ? "ory-cmb-rec" : "ory-cmb-muted"),
        Ui.Label(A(status), "ory-cmb-text", wrap: true)));
      var btns = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
      btns.SetValign(Gtk.Align.Center);
      // The open button appears only for links starting with "http", compared case-insensitively.
      if (r.Link is { } link && link.StartsWith("http", StringComparison.OrdinalIgnoreCase))
      {
        var open = PanelKit.Primary(T("now_open"), "\uF03D");
        open.OnClicked += (_, _) => Browse(link);
        btns.Append(open);
      }
      // A running session gets a leave button; otherwise, a link that AiJoinable accepts gets a
      // send button.
      if (s != null)
      {
        var outB = PanelKit.Secondary(A(T("now_out")), "\uF503");
        var id = s.Key;
        outB.OnClicked += async (_, _) =>
        {
          outB.SetSensitive(false);
          try { await _svc.LeaveAsync(id); }
          catch (Telronex.Core.Api.ApiException ex) { Console.Error.WriteLine("bot leave: " + ex.Message); }
          // the next live poll removes this row
        };
        btns.Append(outB);
      }
      else if (MeetingsService.AiJoinable(r.Link))
      {
        var send = PanelKit.Secondary(A(T("now_use")), "\uF234");
        var u = r.Link!;
        send.OnClicked += async (_, _) =>
        {
          // Cancelling the confirmation stops here; confirming joins with no entry to clear.
          if (!await PanelKit.ConfirmAsync(_page, A(T("now_d")), A(T("now_use")), T("mt_cancel"))) return;
          await JoinNowAsync(u, null);
        };
        btns.Append(send);
      }
      var row = PanelKit.Row(10, inner, btns);
      row.AddCssClass("ory-cmb-topline");
      _inprogList.Append(row);
    }
  }

  /// <summary>
  /// Escapes text for Pango markup; a length of -1 means the whole string.
  /// </summary>
  private static string Esc(string s) =>
      GLib.Functions.MarkupEscapeText(s, -1);

  /// <summary>A label of lead links: clicking any link opens the lead's activity page.</summary>
  private Gtk.Label LeadLinks(string markup, long lead, string css)
  {
    var lbl = Gtk.Label.New("");
    // Parsed as Pango markup, so plain text pieces inside it need Esc.
    lbl.SetMarkup(markup);
    lbl.SetWrap(true);
    lbl.SetWrapMode(Pango.WrapMode.WordChar);
    lbl.SetXalign(0);
    lbl.AddCssClass(css);
    lbl.AddCssClass("ory-leadlink");
    lbl.SetTooltipText(T("lead_card"));
    // Every link in the label, whatever its URI, opens the lead's activity page; returning true
    // marks the click as handled.
    lbl.OnActivateLink += (_, _) => { _openPage("activity", MeetingsService.LeadPath(lead)); return true; };
    return lbl;
  }

  /// <summary>Buttons that have the AI remind the meeting's organiser by call, WhatsApp
  /// or e-mail, each after a confirmation.</summary>
  private Gtk.Box NudgeRow(ScheduledMeeting m)
  {
    // The name filled into {n} of each confirmation question.
    var who = MeetingsService.NudgeWho(m);
    var box = PanelKit.Row(6, PanelKit.Muted(T("nd_h"), "ory-cmb-muted"));
    box.SetMarginTop(6);
    // Each tuple holds the channel value sent to NudgeAsync, the label key, the question key, and
    // the icon glyph and font.
    foreach (var (via, key, q, glyph, font) in new[] {
      ("call",     "nd_call", "nd_qc", "\uF095", "solid"),    // phone
      ("whatsapp", "nd_wa",   "nd_qw", "\uF232", "brands"),   // whatsapp
      ("email",    "nd_em",   "nd_qe", "\uF0E0", "regular") // envelope
    })
    {
      var b = Gtk.Button.New();
      b.SetChild(PanelKit.Row(5, PanelKit.Icon(glyph, 11, "ory-cmb-text", font), Ui.Label(T(key), "ory-cmb-text")));
      b.AddCssClass("ory-aa-recbtn");
      b.OnClicked += async (_, _) =>
      {
        if (!await PanelKit.ConfirmAsync(_page, T(q).Replace("{a}", _ai).Replace("{n}", who),
          T(key), T("mt_cancel"))) return;
        b.SetSensitive(false);
        // The returned text, if any, is shown as the toast; null falls back to the nd_fail
        // message.
        var sent = await _svc.NudgeAsync(m.Id, via);
        b.SetSensitive(true);
        Toast(sent ?? T("nd_fail"));
      };
      box.Append(b);
    }
    return box;
  }
}
