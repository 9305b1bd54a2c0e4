/*
 * Shows customer conversations in a left column with search and channel chips, and opens the
 * chosen one in a ConvPane on the right. LoadAsync fetches the list from the CRM; if the server
 * asks for consent, a consent card replaces the list until the user accepts. While the view is
 * mapped, a two-second GLib timer runs LiveAsync, which re-renders only when the list's signature
 * changes and pauses while a search is typed. Filter narrows the list locally at once, then asks
 * the server after a 300 ms pause. Open stores a phone key that OpenPending resolves once a load
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Adw;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Crm;

namespace Telronex.Linux.Views;

/// <summary>Conversations. The right column opens the chosen customer inline.</summary>
internal sealed class ActivityConversations : IActivitySection
{
    /// <summary>
    /// The token is read through a lambda, so each request uses the session's current token rather
    /// than the one present at construction.
    /// </summary>
    private readonly CrmA _crm = new(Services.Api, () => Services.Session.Token);
    private readonly Action<string, string> _openPage;
    /// <summary>
    /// The overlay wraps _root and is the section's widget; it is also handed to ConvPane so the
    /// pane can raise toasts here.
    /// </summary>
    private readonly ToastOverlay _toasts = ToastOverlay.New();
    public Widget Widget => _toasts;

    private readonly Box _root = Box.New(Orientation.Horizontal, 14);
    private readonly Label _n = ActivityAUi.Label("", "ory-aa-muted");
    private readonly Box _sub = Box.New(Orientation.Horizontal, 10);
    private readonly SearchEntry _search = SearchEntry.New();
    private readonly Box _chips = Box.New(Orientation.Horizontal, 6);
    private readonly Box _list = Box.New(Orientation.Vertical, 5);
    private readonly Box _right = Box.New(Orientation.Vertical, 0);

    /// <summary>
    /// Full list from the last load or poll; the filters below never change it.
    /// </summary>
    private List<ConvItem> _all = new();
    /// <summary>
    /// Rows Render shows before the channel filter: a copy of _all, a local filter result or server
    /// search results.
    /// </summary>
    private List<ConvItem> _items = new();
    /// <summary>
    /// Per-channel totals from the server; an "all" key, when present, feeds the unfiltered chip.
    /// </summary>
    private Dictionary<string, int> _counts = new();
    /// <summary>
    /// Selected channel chip; empty means every channel.
    /// </summary>
    private string _ch = "";
    /// <summary>
    /// Signature of the list last applied, compared by LiveAsync to skip needless rebuilds.
    /// </summary>
    private string _sig = "";
    /// <summary>
    /// False while the consent card is shown, which stops polling from doing anything.
    /// </summary>
    private bool _consent = true;
    /// <summary>
    /// Selected conversation, matched against rows by PhoneRaw to add the "sel" class.
    /// </summary>
    private ConvItem? _sel;
    private ConvPane? _pane;

    public ActivityConversations(Action<string, string> openPage)
    {
        _openPage = openPage;
        Ui.Margins(_root, 24, 26, 20, 26);

        var left = Box.New(Orientation.Vertical, 10);
        left.SetSizeRequest(360, -1);
        var head = Box.New(Orientation.Horizontal, 10);
        var ic = Ui.Fa("\uF83E", 19);
        ic.AddCssClass("ory-aa-cyan");
        head.Append(ic);
        head.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.title"), "ory-aa-h1"));
        _n.SetValign(Align.End);
        head.Append(_n);
        left.Append(head);
        left.Append(_sub);
        _search.SetPlaceholderText(ActivityAUi.T("act.conv.ph"));
        left.Append(_search);
        var chScroll = ScrolledWindow.New();
        chScroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        chScroll.SetChild(_chips);
        left.Append(chScroll);
        var listScroll = ScrolledWindow.New();
        listScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        listScroll.SetVexpand(true);
        listScroll.SetChild(_list);
        left.Append(listScroll);
        _root.Append(left);

        _right.SetHexpand(true);
        _right.SetVexpand(true);
        _root.Append(_right);

        _toasts.SetChild(_root);
        Pick();
        _search.OnSearchChanged += (_, _) => Filter();
        // Starts polling only if no timer exists; the callback returns true so the timer repeats
        // every 2000 ms, and the request runs without being awaited.
        _root.OnMap += (_, _) => { if (_live == 0) _live = GLib.Functions.TimeoutAdd(0, 2000, () => { _ = LiveAsync(); return true; }); };
        // Removing the timer and stopping the pane on unmap keeps a hidden view from polling.
        _root.OnUnmap += (_, _) => { if (_live != 0) GLib.Functions.SourceRemove(_live); _live = 0; _pane?.Stop(); };
    }

    public void Open(string rest)
    {
        if (!string.IsNullOrEmpty(rest))
        {
            // Only the part before '?' is kept and unescaped, so "%2B4712%3F?x=1" becomes
            // "+4712?".
            _pendingOpen = Uri.UnescapeDataString(rest.Split('?')[0]);
        }
        _ = LoadAsync();
    }

    private string? _pendingOpen;

    /// <summary>
    /// Removes children one at a time until the box is empty.
    /// </summary>
    private static void Clear(Box b)
    {
        while (b.GetFirstChild() is { } c) b.Remove(c);
    }

    /// <summary>
    /// Puts the "pick a conversation" placeholder in the right column.
    /// </summary>
    private void Pick()
    {
        Clear(_right);
        var l = ActivityAUi.Label(ActivityAUi.T("act.conv.pick"), "ory-aa-pick");
        l.SetXalign(0.5f);
        l.SetHexpand(true);
        l.SetVexpand(true);
        _right.Append(l);
    }

    private async Task LoadAsync()
    {
        try
        {
            var list = await _crm.ConversationsAsync(null);
            // The flag is nullable; only an explicit true shows the consent card.
            if (list.ConsentRequired == true)
            {
                Consent(list.TodayCount);
                return;
            }
            _consent = true;
            _all = list.Items ?? new List<ConvItem>();
            // A separate copy, so later reassignments of _items never alias _all.
            _items = _all.ToList();
            _counts = list.Counts ?? new Dictionary<string, int>();
            // Storing the signature here stops the first poll from redrawing an unchanged list.
            _sig = Sig(_all);
            _n.SetText(_all.Count > 0 ? $"({_all.Count})" : "");
            // With true the sub line also gets the link that withdraws consent; the consent card
            // calls this with false and shows only the text.
            SubLine(hideLink: true);
            Render();
            // Runs after the list is built, so a key from Open is matched against fresh data.
            OpenPending();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("conversations: " + e.Message);
        }
    }

    /// <summary>
    /// Any change to these six fields alters the signature; changes only to other fields, such as
    /// Channel or Sale, do not trigger a redraw.
    /// </summary>
    private static string Sig(List<ConvItem> l) =>
        string.Join('|', l.Select(x => $"{x.PhoneRaw}~{x.Name}~{x.Text}~{x.When}~{x.Status}~{x.Msgs}"));

    private async Task LiveAsync()
    {
        // Polling is skipped during a search so it cannot overwrite filtered rows; the text is
        // checked again after the await because the user may type meanwhile.
        if (!_consent || _search.GetText().Trim().Length > 0)
        {
            return;
        }
        try
        {
            var list = await _crm.ConversationsAsync(null);
            if (list.ConsentRequired == true || _search.GetText().Trim().Length > 0)
            {
                return;
            }
            var sig = Sig(list.Items ?? new List<ConvItem>());
            if (sig == _sig)
            {
                return;
            }
            _sig = sig;
            _all = list.Items ?? new List<ConvItem>();
            _items = _all.ToList();
            _counts = list.Counts ?? new Dictionary<string, int>();
            _n.SetText(_all.Count > 0 ? $"({_all.Count})" : "");
            Render();
        }
        catch (ApiException e) when (e.SignedOut)
        {
            if (_live != 0) GLib.Functions.SourceRemove(_live);
            _live = 0;
        }
        catch (ApiException) { }
    }

    private void SubLine(bool hideLink)
    {
        Clear(_sub);
        var l = ActivityAUi.Label(ActivityAUi.T("act.conv.sub"), "ory-aa-sub", true);
        l.SetMaxWidthChars(34);
        _sub.Append(l);
        if (!hideLink)
        {
            return;
        }
        var link = Button.New();
        var lbl = Label.New("");
        lbl.SetMarkup("<u>" + GLib.Functions.MarkupEscapeText(ActivityAUi.T("act.conv.c_hide"), -1) + "</u>");
        link.SetChild(lbl);
        link.AddCssClass("ory-aa-hide");
        link.SetValign(Align.End);
        link.OnClicked += async (_, _) => await SetConsentAsync(false);
        _sub.Append(link);
    }

    /// <summary>
    /// Shows the consent card in place of the list and drops any open pane; today's count line
    /// appears only when positive.
    /// </summary>
    private void Consent(int today)
    {
        _consent = false;
        _n.SetText("");
        SubLine(hideLink: false);
        Clear(_chips);
        Clear(_list);
        var card = Box.New(Orientation.Vertical, 8);
        card.AddCssClass("ory-aa-consent");
        var hd = Box.New(Orientation.Horizontal, 8);
        var sp = Ui.Fa("\uF3ED", 15);
        sp.AddCssClass("ory-aa-cyan");
        hd.Append(sp);
        hd.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.c_title"), "ory-aa-consent-t", true));
        card.Append(hd);
        card.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.c_body"), "ory-aa-muted", true));
        if (today > 0)
        {
            card.Append(ActivityAUi.Label($"{today} {ActivityAUi.T("act.conv.c_today")}", "ory-aa-tiny"));
        }
        var b = Button.NewWithLabel(ActivityAUi.T("act.conv.c_accept"));
        b.AddCssClass("ory-aa-consent-btn");
        b.SetHalign(Align.Start);
        b.OnClicked += async (_, _) => await SetConsentAsync(true);
        card.Append(b);
        _list.Append(card);
        _pane?.Stop();
        _pane = null;
        Pick();
    }

    /// <summary>
    /// Reloading after the change lets LoadAsync decide between list and consent card.
    /// </summary>
    private async Task SetConsentAsync(bool on)
    {
        try
        {
            await _crm.ConsentAsync(on);
            await LoadAsync();
        }
        catch (ApiException e)
        {
            Console.Error.WriteLine("consent: " + e.Message);
        }
    }

    private void Filter()
    {
        var q = _search.GetText().Trim().ToLowerInvariant();
        // Each keystroke cancels the pending server search, so only the last one survives a 300 ms
        // pause.
        if (_searchT != 0)
        {
            GLib.Functions.SourceRemove(_searchT);
        }
        _searchT = 0;
        if (q.Length == 0)
        {
            _items = _all.ToList();
            Render();
            return;
        }
        // Phone matching runs only when the query yields digits, comparing them with the digits of
        // PhoneRaw.
        var qd = CrmFormat.Digits(q);
        _items = _all.Where(x => (x.Name ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (qd.Length > 0 && CrmFormat.Digits(x.PhoneRaw).Contains(qd, StringComparison.Ordinal))).ToList();
        Render();
        // One-character queries stay local; longer ones also schedule a one-shot server search,
        // since the callback returns false.
        if (q.Length >= 2)
        {
            _searchT = GLib.Functions.TimeoutAdd(0, 300, () =>
            {
                _searchT = 0;
                _ = ServerSearchAsync();
                return false;
            });
        }
    }

    private async Task ServerSearchAsync()
    {
        var q = _search.GetText().Trim();
        try
        {
            var list = await _crm.ConversationsAsync(q, 50);
            // Results are dropped if the text changed during the request or the server found
            // nothing, leaving the local filter result in place.
            if (_search.GetText().Trim() != q || (list.Items ?? new()).Count == 0)
            {
                return;
            }
            _items = list.Items!;
            Render();
        }
        catch (ApiException) { }
    }

    private uint _live;
    private uint _searchT;

    private void Render()
    {
        Clear(_chips);
        // Shown chips: the empty "all" chip, channels with a positive count, and the selected
        // channel even at zero so it can still be seen.
        foreach (var c in CrmWords.Channels.Where(c => c.Length == 0 || _counts.GetValueOrDefault(c) > 0 || c == _ch))
        {
            // The all chip prefers the server's "all" total; with counts {"all":40,"sms":3} it
            // shows 40, and without that key it shows _all.Count.
            var n = c.Length == 0 ? (_counts.TryGetValue("all", out var a) ? a : _all.Count) : _counts.GetValueOrDefault(c);
            var inner = Box.New(Orientation.Horizontal, 6);
            inner.Append(ActivityAUi.Icon(CrmWords.ChannelIcon(c), 11.5));
            inner.Append(Label.New(ActivityAUi.W.Channel(c)));
            var num = Label.New(n.ToString(System.Globalization.CultureInfo.InvariantCulture));
            num.SetOpacity(0.85);
            inner.Append(num);
            var b = Button.New();
            b.SetChild(inner);
            b.AddCssClass("ory-aa-chch");
            if (c == _ch)
            {
                b.AddCssClass("on");
            }
            // The copy gives each click handler its own channel; clicking rebuilds chips and list.
            var cc = c;
            b.OnClicked += (_, _) => { _ch = cc; Render(); };
            _chips.Append(b);
        }
        Clear(_list);
        var view = _ch.Length > 0 ? _items.Where(x => x.Channel == _ch).ToList() : _items;
        // An empty view says "none" when conversations exist but the filters exclude them, and
        // shows the coach row when there are none at all.
        if (view.Count == 0)
        {
            if (_all.Count > 0)
            {
                _list.Append(ActivityAUi.Label(ActivityAUi.T("act.conv.none"), "ory-aa-empty"));
            }
            else
            {
                _list.Append(CoachRow());
            }
            return;
        }
        foreach (var it in view)
        {
            _list.Append(Item(it));
        }
    }

    private Widget CoachRow()
    {
        // The coach button opens the "chat" page with the prompt from Coach.
        var (msg, prompt) = ActivityAUi.W.Coach("conversations", Services.Session.Me?.RealName);
        var row = Box.New(Orientation.Horizontal, 12);
        Ui.Margins(row, 14, 4, 14, 4);
        var ph = ActivityAUi.AiPhoto(40);
        ph.SetValign(Align.Start);
        row.Append(ph);
        var col = Box.New(Orientation.Vertical, 8);
        col.Append(ActivityAUi.Label(msg, "ory-aa-coach", true));
        var go = ActivityAUi.Btn(ActivityAUi.T("act.lead.coach_btn"), "\uF086", "ok");
        go.SetHalign(Align.Start);
        go.OnClicked += (_, _) => _openPage("chat", prompt);
        col.Append(go);
        row.Append(col);
        return row;
    }

    /// <summary>
    /// A hidden phone shows nothing; otherwise "+" and the display phone's digits, else the email,
    /// else an empty string.
    /// </summary>
    private static string PhoneText(ConvItem it) =>
        !it.PhoneHidden
            ? (string.IsNullOrEmpty(it.PhoneDisplay) ? (string.IsNullOrEmpty(it.Email) ? "" : it.Email!) : "+" + CrmFormat.Digits(it.PhoneDisplay))
            : "";

    private Widget Item(ConvItem it)
    {
        var row = Box.New(Orientation.Horizontal, 10);
        row.Append(ActivityAUi.Avatar(CrmFormat.Initials(it.Name), 38, true));
        var text = Box.New(Orientation.Vertical, 2);
        text.SetHexpand(true);
        var top = Box.New(Orientation.Horizontal, 8);
        var who = Label.New("");
        var ph = PhoneText(it);
        // Name and phone are escaped before going into Pango markup so their text cannot break it.
        who.SetMarkup(GLib.Functions.MarkupEscapeText(it.Name ?? "", -1)
            + (ph.Length > 0 ? "  <span size='small' weight='normal' foreground='#00d4e8'>" + GLib.Functions.MarkupEscapeText(ph, -1) + "</span>" : ""));
        who.AddCssClass("ory-aa-who");
        who.SetXalign(0);
        who.SetEllipsize(Pango.EllipsizeMode.End);
        who.SetHexpand(true);
        top.Append(who);
        top.Append(ActivityAUi.Label(it.WhenLocal ?? it.When ?? "", "ory-aa-when"));
        text.Append(top);
        var bot = Box.New(Orientation.Horizontal, 8);
        var chGroup = Box.New(Orientation.Horizontal, 5);
        chGroup.SetHexpand(true);
        var chIc = ActivityAUi.Icon(CrmWords.ChannelIcon(it.Channel), 11.5);
        chIc.AddCssClass("ory-aa-tiny");
        chGroup.Append(chIc);
        // A sale is prefixed to the text: Sale "40" and Text "hi" give "40 | hi"; an empty result
        // shows "-".
        var paid = string.IsNullOrEmpty(it.Sale) ? "" : it.Sale + " | ";
        var snippet = (paid + it.Text).Trim();
        var sn = ActivityAUi.Label(snippet.Length > 0 ? snippet : "-", "ory-aa-muted-s");
        sn.SetEllipsize(Pango.EllipsizeMode.End);
        sn.SetMaxWidthChars(30);
        chGroup.Append(sn);
        bot.Append(chGroup);
        var pill = Label.New(ActivityAUi.W.ConvStatus(it.Status));
        pill.AddCssClass("ory-aa-pill");
        // Only these three statuses get their own CSS class; the rest keep the plain pill.
        if (it.Status is "sold" or "booked" or "pending")
        {
            pill.AddCssClass(it.Status);
        }
        pill.SetValign(Align.Center);
        bot.Append(pill);
        text.Append(bot);
        row.Append(text);
        var btn = Button.New();
        btn.SetChild(row);
        btn.AddCssClass("ory-aa-conv");
        // Matching by PhoneRaw, not by reference, keeps the highlight after lists are rebuilt with
        // new records.
        if (_sel != null && _sel.PhoneRaw == it.PhoneRaw)
        {
            btn.AddCssClass("sel");
        }
        btn.SetTooltipText(it.Name + " " + snippet);
        btn.OnClicked += (_, _) => OpenItem(it);
        return btn;
    }

    private void OpenPending()
    {
        var key = _pendingOpen;
        if (key == null)
        {
            return;
        }
        _pendingOpen = null;
        // An exact PhoneRaw match is tried first, then a match on the last nine digits.
        var hit = _all.FirstOrDefault(x => x.PhoneRaw == key);
        if (hit == null)
        {
            var tail = CrmFormat.Digits(key);
            // Eleven digits "12345678901" leave the tail "345678901"; shorter strings are kept
            // whole.
            tail = tail is { Length: > 0 } ? tail[Math.Max(0, tail.Length - 9)..] : "";
            hit = tail.Length > 0 ? _all.FirstOrDefault(x => CrmFormat.Digits(x.PhoneRaw) is { } d && d.Length > 0 && d[Math.Max(0, d.Length - 9)..] == tail) : null;
        }
        // With no match, an item built from the key alone still lets the pane open a conversation
        // missing from the list.
        hit ??= new ConvItem(key, null, null, null, null, false, 0, key, null, null, null, CrmFormat.ChannelOf(key), false);
        OpenItem(hit);
    }

    private void OpenItem(ConvItem it)
    {
        _sel = it;
        // Rendering first makes the new row show as selected; the old pane is stopped before it is
        // replaced.
        Render();
        _pane?.Stop();
        // On close the pane clears the selection, restores the placeholder and reloads the list.
        _pane = new ConvPane(_crm, _toasts, _openPage, it,
            () => { _sel = null; _pane = null; Pick(); _ = LoadAsync(); },
            name =>
            {
                // A rename replaces the record in both lists with a copy carrying the new name, so
                // it shows without a reload; _sig is left alone, so the next poll still compares
                // server data.
                _all = _all.Select(x => x.PhoneRaw == it.PhoneRaw ? x with { Name = name } : x).ToList();
                _items = _items.Select(x => x.PhoneRaw == it.PhoneRaw ? x with { Name = name } : x).ToList();
                Render();
            });
        Clear(_right);
        _right.Append(_pane.Widget);
    }
}
