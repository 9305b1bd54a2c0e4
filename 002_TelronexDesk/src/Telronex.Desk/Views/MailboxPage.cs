/*
 * Builds and drives a GTK/Adwaita mail screen: a folder sidebar, a paged message list, a reading
 * view and a floating compose box, all fed by a MailboxService. Every change of folder, page,
 * search text or message state goes through LoadAsync, which fetches one page and redraws the
 * sidebar counts, the own folders and the list. A stack switches between the list card and the
 * reading column, while the compose box is laid over everything through an Overlay wrapped in a
 * ToastOverlay that is also the page's root widget. Shared state such as _folder, _page, _items
 * and the selection set _sel is read by the draw methods, so each mutation is followed by a reload
 * or a redraw.
 */
using Adw;
using Gtk;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telronex.Core.I18n;
using Telronex.Core.Mailbox;

namespace Telronex.Desk.Views;

/// <summary>
/// The mailbox page: the folders, the message list, a reading view and
/// the compose window.
/// </summary>
internal sealed class MailboxPage : IPanelPage
{
	/// <summary>
	/// Read on each call, so a language switch in the app shows up the next time any label is
	/// built.
	/// </summary>
	private static Lang L => TelronexApp.Lang;
	private static string T(string key) => Strings.Get(L, "mail." + key);
	/// <summary>
	/// Formats a localised string with named values, passing the current assistant name _ai along
	/// so templates can include it.
	/// </summary>
	private string F(string key, params (string, string)[] v)
		=> MailboxService.F(T(key), _ai, v);

	/// <summary>
	/// The toast overlay is the outermost widget, so toasts float above both the page and the
	/// compose modal.
	/// </summary>
	public Widget Widget => _toasts;

	private readonly Action<string, string> _openPage;

	/// <summary>
	/// One service instance serves the whole page, for listing, acting on messages, folders and
	/// sending.
	/// </summary>
	private readonly MailboxService _mail = new(Services.Api);
	private readonly Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
	private readonly Overlay _overlay = Overlay.New();
	private readonly Gtk.Button _prev;
	private readonly Gtk.Button _next;
	private readonly Label _h1 = Label.New("");
	private readonly Label _addr = Label.New("");
	private readonly Label _newText = Label.New("");
	private readonly Box _folders = Box.New(Orientation.Vertical, 2);
	private readonly SearchEntry _q = SearchEntry.New();
	private readonly Stack _views = Stack.New();
	private readonly Box _list = Box.New(Orientation.Vertical, 0);
	private readonly CheckButton _all = CheckButton.New();
	private readonly Box _selActs = Box.New(Orientation.Horizontal, 2);
	private readonly Label _pageText = Label.New("");
	private readonly Box _readBar = Box.New(Orientation.Horizontal, 2);
	private readonly Box _readPager = Box.New(Orientation.Horizontal, 2);
	private readonly Box _read = Box.New(Orientation.Vertical, 0);
	private readonly ScrolledWindow _readScroll = ScrolledWindow.New();

	private readonly Dictionary<string, Button> _systemButtons = new();
	private readonly Dictionary<string, Label> _counts = new();
	/// <summary>
	/// Folder keys are plain names for system folders and "f:" plus the name for the user's own
	/// folders; MarkFolders compares them to button names.
	/// </summary>
	private string _folder = "inbox";
	private List<MailItem> _items = [];
	/// <summary>
	/// Zero-based page index; the list treats each earlier page as holding 50 messages.
	/// </summary>
	private int _page;
	private int _total;
	private List<string> _ownFolders = [];
	/// <summary>
	/// Ids of the checked rows; cleared on every page, folder or search change so a selection never
	/// spans lists.
	/// </summary>
	private readonly HashSet<long> _sel = [];
	/// <summary>
	/// Set while a message is open and reset by ShowList; the periodic refresh skips its load while
	/// this is set.
	/// </summary>
	private (int I, MailItem Item)? _current;
	/// <summary>
	/// GLib source id of the pending search debounce, or 0 when none is waiting.
	/// </summary>
	private uint _searchTimer;
	/// <summary>
	/// Raised while checkboxes are set from code, so their toggled handlers do not treat it as a
	/// user click.
	/// </summary>
	private bool _drawing;

	/// <summary>
	/// Replaced by the feed's name after each load unless that name is empty, so the last known
	/// name is kept.
	/// </summary>
	private string _ai = "TELRONEX";
	private string _owner = "";
	private string _address = "";

	public MailboxPage(Action<string, string> openPage)
	{
		_openPage = openPage;
		// The previous button refuses to go below page 0; the next button relies on DrawList
		// disabling it when no later page exists.
		_prev = IconButton("\uF053", "‹", () =>
		{
			if (_page > 0) { _page--; _sel.Clear(); _ = LoadAsync(); }
		});
		_next = IconButton("\uF054", "›", () => { _page++; _sel.Clear(); _ = LoadAsync(); });
		Build();

		// A quiet refresh so another device's mail shows. Only while the list
		// of this page is on screen and its selection is empty.
		GLib.Functions.TimeoutAddSeconds(0, 30, () =>
		{
			// GetMapped is false when the page is not on screen; combined with no open message and
			// no selection, this avoids redrawing under the user.
			if (_toasts.GetMapped() && _current is null && _sel.Count == 0)
			{
				_ = LoadAsync();
			}
			// Returning true keeps the 30-second source repeating for as long as the main loop
			// runs.
			return true;
		});
	}

	public void Open(string path)
	{
		// Opening the page always returns to the list, even if a message was left open.
		ShowList();
		_ = LoadAsync();
	}

	// — shell ————————————————————————————————————————————————————————————————

	private void Build()
	{
		Box root = Box.New(Orientation.Vertical, 18);
		root.AddCssClass("ory-mx-page");

		// The mail's own heading sits above the bar, as on web.
		Box head = Box.New(Orientation.Horizontal, 14);
		Label icon = Ui.Fa("\uF0E0", 22);
		icon.AddCssClass("ory-accent");
		head.Append(icon);
		_h1.AddCssClass("ory-mx-h1");
		head.Append(_h1);
		// The full address under the title, as on the web page.
		_addr.AddCssClass("ory-mx-addr");
		_addr.SetSelectable(true);
		_addr.SetVisible(false);
		_addr.SetValign(Align.Center);
		head.Append(_addr);
		Box headSpacer = Box.New(Orientation.Horizontal, 0);
		headSpacer.SetHexpand(true);
		head.Append(headSpacer);
		head.Append(Pill("\uF044", T("manual"), () => OpenModal(manual: true)));
		root.Append(head);

		// The bar: its own folders on the left, the mail to its right.
		Box split = Box.New(Orientation.Horizontal, 18);
		split.SetVexpand(true);
		root.Append(split);

		Box side = Box.New(Orientation.Vertical, 2);
		side.SetSizeRequest(250, -1);

		Box composeIn = Box.New(Orientation.Horizontal, 10);
		composeIn.SetHalign(Align.Center);
		composeIn.Append(Ui.Fa("\uF304", 13));
		_newText.SetEllipsize(Pango.EllipsizeMode.End);
		composeIn.Append(_newText);
		Button compose = Button.New();
		compose.SetChild(composeIn);
		compose.AddCssClass("ory-mx-compose");
		compose.OnClicked += (_, _) => OpenModal(manual: false);
		side.Append(compose);

		// Inbox and starred are the only folders whose count labels are kept, since LoadAsync
		// fills exactly those two.
		foreach ((string folder, string glyph, bool regular) in MailboxService.SystemFolders)
		{
			Button button = FolderButton(folder, glyph, regular, T(folder), out Label count);
			_systemButtons[folder] = button;
			// LoadAsync indexes _counts by these two keys, so SystemFolders has to yield both for
			// a load to get past the counts.
			if (folder is "inbox" or "starred")
			{
				_counts[folder] = count;
			}
			side.Append(button);
		}

		Box shead = Box.New(Orientation.Horizontal, 0);
		shead.AddCssClass("ory-mx-sh");
		Label shl = Ui.Label(T("folders").ToUpperInvariant(), "ory-mx-shl");
		shl.SetHexpand(true);
		shead.Append(shl);
		shead.Append(IconButton("\uF067", T("newf"), () => _ = AddFolderAsync()));
		side.Append(shead);
		side.Append(_folders);

		ScrolledWindow sidescroll = ScrolledWindow.New();
		sidescroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
		sidescroll.SetChild(side);
		split.Append(sidescroll);

		Box main = Box.New(Orientation.Vertical, 0);
		main.AddCssClass("ory-mx-main");
		main.SetHexpand(true);

		Box search = Box.New(Orientation.Vertical, 0);
		search.AddCssClass("ory-mx-top");
		_q.SetPlaceholderText(T("q"));
		_q.AddCssClass("ory-mx-q");
		_q.OnSearchChanged += (_, _) =>
		{
			// Each keystroke cancels the waiting timer, so only the last change within 300 ms
			// triggers a load.
			if (_searchTimer != 0)
			{
				GLib.Functions.SourceRemove(_searchTimer);
			}
			_searchTimer = GLib.Functions.TimeoutAdd(0, 300, () =>
			{
				_searchTimer = 0;
				_page = 0;
				_sel.Clear();
				ShowList();
				_ = LoadAsync();
				// Returning false removes the one-shot source; _searchTimer was already reset to 0
				// above so the next change does not remove a dead id.
				return false;
			});
		};
		search.Append(_q);
		main.Append(search);

		// The card is always the same height: the toolbar stays put between
		// folders, and the pager holds its place when a folder has one page.
		Box card = Box.New(Orientation.Vertical, 0);
		Box bar = Box.New(Orientation.Horizontal, 4);
		bar.AddCssClass("ory-mx-tb");
		_all.SetTooltipText(T("all"));
		// Checking the header box selects every message on the current page and unchecking clears
		// the whole selection; DrawList then rebuilds rows with matching check states.
		_all.OnToggled += (_, _) =>
		{
			// Ignored while DrawList sets the box from code, which would otherwise wipe or refill
			// the selection on every redraw.
			if (_drawing)
			{
				return;
			}
			_sel.Clear();
			if (_all.GetActive())
			{
				foreach (var m in _items)
				{
					_sel.Add(m.Id);
				}
			}
			DrawList();
		};
		bar.Append(_all);
		bar.Append(IconButton("\uF2F9", T("refresh"), () => _ = LoadAsync()));
		_selActs.SetVisible(false);
		bar.Append(_selActs);
		Box gap = Box.New(Orientation.Horizontal, 0);
		gap.SetHexpand(true);
		bar.Append(gap);
		_pageText.AddCssClass("ory-small");
		bar.Append(_pageText);
		bar.Append(_prev);
		bar.Append(_next);
		card.Append(bar);

		ScrolledWindow listScroll = ScrolledWindow.New();
		listScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
		listScroll.SetVexpand(true);
		listScroll.SetChild(_list);
		card.Append(listScroll);

		// One placeholder now - the next draw replaces it.
		_list.Append(Empty("…"));

		_views.AddNamed(card, "list");

		Box read = Box.New(Orientation.Vertical, 0);
		Box readbar = Box.New(Orientation.Horizontal, 4);
		readbar.AddCssClass("ory-mx-tb");
		_readBar.SetHexpand(true);
		readbar.Append(_readBar);
		readbar.Append(_readPager);
		read.Append(readbar);

		_read.AddCssClass("ory-mx-read");
		_readScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
		_readScroll.SetVexpand(true);
		_readScroll.SetChild(_read);
		read.Append(_readScroll);

		_views.AddNamed(read, "read");
		_views.SetVexpand(true);
		main.Append(_views);
		split.Append(main);

		_overlay.SetChild(root);
		_toasts.SetChild(_overlay);
		// Fills the heading before any load, with the default _ai name; LoadAsync calls Labels
		// again with the feed's values.
		Labels();
	}

	private void Labels()
	{
		_h1.SetText(F("h1"));
		_newText.SetText(F("compose"));
		if (_address.Length > 0)
		{
			_addr.SetText(_address);
			_addr.SetVisible(true);
		}
	}

	/// <summary>One folder: its Font Awesome, its name and its count.</summary>
	private Button FolderButton(string key, string glyph, bool regular, string text,
		out Label count, bool own = false)
	{
		Box inner = Box.New(Orientation.Horizontal, 12);
		Label icon = Ui.Fa(glyph, 14, regular);
		icon.SetSizeRequest(18, -1);
		inner.Append(icon);
		Label name = Ui.Label(text, "ory-mx-fname");
		name.SetHexpand(true);
		name.SetEllipsize(Pango.EllipsizeMode.End);
		inner.Append(name);
		// Only the inbox count uses the stronger "ory-mx-n" style; others get the small style.
		count = Ui.Label("", key == "inbox" ? "ory-mx-n" : "ory-small");
		inner.Append(count);

		Button button = Button.New();
		button.SetChild(inner);
		button.AddCssClass("ory-mx-f");
		// The widget name carries the folder key so MarkFolders can match buttons to _folder
		// without a separate map.
		button.SetName(key);
		button.SetTooltipText(text);
		button.OnClicked += (_, _) => Choose(key);

		if (own)
		{
			// Own folder keys start with "f:", so slicing two characters gives the bare name the
			// service expects.
			string name0 = key[2..];
			Button x = Button.New();
			x.SetChild(Ui.Fa("\uF00D", 11));
			x.AddCssClass("flat");
			x.AddCssClass("ory-mx-x");
			x.SetTooltipText(F("delf", ("f", name0)));
			// The delete cross shows only while the pointer is over the folder button, via the
			// motion controller below.
			x.SetVisible(false);
			x.OnClicked += (_, _) => _ = DeleteFolderAsync(name0);
			inner.Append(x);
			EventControllerMotion hover = EventControllerMotion.New();
			hover.OnEnter += (_, _) => x.SetVisible(true);
			hover.OnLeave += (_, _) => x.SetVisible(false);
			button.AddController(hover);
		}

		return button;
	}

	private void MarkFolders()
	{
		// Walks system buttons and the current own-folder buttons alike, marking exactly the one
		// whose name equals _folder.
		foreach (Button b in _systemButtons.Values.Concat(Children(_folders).OfType<Button>()))
		{
			if (b.GetName() == _folder)
			{
				b.AddCssClass("on");
			}
			else
			{
				b.RemoveCssClass("on");
			}
		}
	}

	private static IEnumerable<Widget> Children(Widget w)
	{
		// Walks GTK's sibling chain, since a Box exposes its children only as a linked list.
		for (Widget? c = w.GetFirstChild(); c is not null; c = c.GetNextSibling())
		{
			yield return c;
		}
	}

	private static void Clear(Box box)
	{
		// Removes from the front until the box is empty; used before every redraw of a container.
		while (box.GetFirstChild() is { } child)
		{
			box.Remove(child);
		}
	}

	private void DrawFolders()
	{
		// Rebuilt from _ownFolders on each load, so added or deleted folders appear without a
		// separate refresh.
		Clear(_folders);
		foreach (string folder in _ownFolders)
		{
			_folders.Append(FolderButton("f:" + folder, "\uF07B", true, folder, out _, own: true));
		}
		MarkFolders();
	}

	private void Choose(string folder)
	{
		// Resets page and selection because both refer to the previous folder's list.
		_folder = folder;
		_page = 0;
		_sel.Clear();
		MarkFolders();
		ShowList();
		_ = LoadAsync();
	}

	// — the list ———————————————————————————————————————————————————————————

	private async Task LoadAsync()
	{
		// Each call takes a new sequence number; only the call that still holds the latest number
		// may touch the UI.
		int mine = ++_loads;
		try
		{
			MailList feed = await _mail.ListAsync(_folder, _page, _q.GetText());
			// A slower, older request finishing after a newer one is dropped here, so a quick
			// folder switch cannot show the wrong list.
			if (mine != _loads)
			{
				return;
			}
			// Sidebar labels, folders and counts are redrawn from the same feed before the list so
			// they never lag the list.
			_ai = string.IsNullOrEmpty(feed.Name) ? _ai : feed.Name;
			_address = feed.Address ?? "";
			_owner = feed.Owner ?? "";
			_ownFolders = feed.Folders ?? [];
			Labels();
			DrawFolders();
			// A zero or missing count leaves the label blank rather than showing 0.
			_counts["inbox"].SetText(feed.Counts is { Inbox: > 0 } c
				? c.Inbox.ToString(CultureInfo.InvariantCulture) : "");
			_counts["starred"].SetText(feed.Counts is { Starred: > 0 } s
				? s.Starred.ToString(CultureInfo.InvariantCulture) : "");
			_items = feed.Items ?? [];
			_total = feed.Total;
			DrawList();
		}
		catch (Telronex.Core.Api.ApiException e)
		{
			Console.Error.WriteLine("mailbox: " + e.Message);
			// An error from an outdated load is only logged; the message replaces the list only
			// when this was the latest load.
			if (mine == _loads)
			{
				Clear(_list);
				_list.Append(Empty(T("err")));
			}
		}
	}

	// Counts the loads, so a late answer to an older one is dropped.
	private int _loads;

	/// <summary>
	/// Builds the centred icon plus wrapped text used for loading, empty and error states.
	/// </summary>
	private static Widget Empty(string text)
	{
		Box box = Box.New(Orientation.Vertical, 12);
		box.AddCssClass("ory-mx-empty");
		Label icon = Ui.Fa("\uF2B6", 34);
		icon.AddCssClass("ory-mx-emptyicon");
		box.Append(icon);
		Label l = Ui.Label(text, "ory-small");
		l.SetXalign(0.5f);
		l.SetWrap(true);
		box.Append(l);
		return box;
	}

	private void DrawList()
	{
		_drawing = true;
		_pageText.SetText(MailboxService.PageText(_page, _items.Count, _total, L));
		_prev.SetSensitive(_page > 0);
		// Example: page 1 with 30 items and a total of 80 gives 50 + 30 = 80, which is not below
		// 80, so the next button is disabled.
		_next.SetSensitive(_page * 50 + _items.Count < _total);

		Clear(_list);
		if (_items.Count == 0)
		{
			// The empty text depends on the folder and on whether a non-blank search is active.
			_list.Append(Empty(MailboxService.EmptyText(_folder,
				_q.GetText().Trim().Length > 0, L)));
		}

		for (int i = 0; i < _items.Count; i++)
		{
			_list.Append(Row(_items[i], i));
		}
		// The header box is on only when the page has rows and every one of them is selected; set
		// under _drawing so its handler stays quiet.
		_all.SetActive(_items.Count > 0 && _items.All(m => _sel.Contains(m.Id)));
		_drawing = false;
		DrawSelActs();
	}

	private Widget Row(MailItem m, int index)
	{
		Box row = Box.New(Orientation.Horizontal, 10);
		row.AddCssClass("ory-mx-row");
		// "un" and "sel" are CSS hooks for unread and selected rows; "sel" is also toggled live by
		// the checkbox below.
		if (m.Unread)
		{
			row.AddCssClass("un");
		}
		if (_sel.Contains(m.Id))
		{
			row.AddCssClass("sel");
		}

		CheckButton check = CheckButton.New();
		check.SetActive(_sel.Contains(m.Id));
		check.SetTooltipText(m.Subject ?? "");
		// Updates the selection and the row style in place instead of redrawing the list, then
		// syncs the header box under _drawing and rebuilds the selection toolbar.
		check.OnToggled += (_, _) =>
		{
			if (_drawing)
			{
				return;
			}
			if (check.GetActive())
			{
				_sel.Add(m.Id);
				row.AddCssClass("sel");
			}
			else
			{
				_sel.Remove(m.Id);
				row.RemoveCssClass("sel");
			}
			_drawing = true;
			_all.SetActive(_items.All(x => _sel.Contains(x.Id)));
			_drawing = false;
			DrawSelActs();
		};
		row.Append(check);

		Button star = Button.New();
		Label starIcon = Ui.Fa("\uF005", 14, regular: !m.Starred);
		if (m.Starred)
		{
			starIcon.AddCssClass("ory-mx-star");
		}
		star.SetChild(starIcon);
		star.AddCssClass("flat");
		star.AddCssClass("ory-mx-ib");
		star.SetTooltipText(T(m.Starred ? "unstar" : "star"));
		// The star toggles on the captured state of this row; the reload after the action draws
		// the new state.
		star.OnClicked += (_, _) => _ = ActAsync([m.Id], m.Starred ? "unstar" : "star");
		row.Append(star);

		Button open = Button.New();
		open.AddCssClass("ory-mx-open");
		open.SetHexpand(true);
		Box text = Box.New(Orientation.Horizontal, 10);
		Label who = Ui.Label(MailboxService.Who(m, L), "ory-mx-who");
		who.SetEllipsize(Pango.EllipsizeMode.End);
		who.SetSizeRequest(200, -1);
		who.SetMaxWidthChars(24);
		text.Append(who);
		Label sub = Label.New("");
		string markup = "";
		// An optional bracketed tag before the subject, chosen by the service from the message and
		// the current folder.
		if (MailboxService.Chip(m, _folder, L) is { } chip)
		{
			markup += "<span size='small' alpha='60%'>[" + GLib.Functions.MarkupEscapeText(chip, -1) + "]</span> ";
		}
		// Every piece of message text is escaped before being put into Pango markup, so angle
		// brackets and ampersands from mail cannot break the label.
		markup += (m.Unread ? "<b>" : "") + GLib.Functions.MarkupEscapeText(m.Subject ?? "", -1) + (m.Unread ? "</b>" : "");
		if (!string.IsNullOrEmpty(m.Snippet))
		{
			markup += " <span alpha='60%'>- " + GLib.Functions.MarkupEscapeText(m.Snippet, -1) + "</span>";
		}
		sub.SetMarkup(markup);
		sub.SetEllipsize(Pango.EllipsizeMode.End);
		sub.SetXalign(0);
		sub.SetHexpand(true);
		sub.AddCssClass("ory-mx-sub");
		text.Append(sub);
		open.SetChild(text);
		open.SetTooltipText(MailboxService.Who(m, L) + ": " + m.Subject);
		// Opens by row index, which the reading view also uses for its own previous and next
		// buttons.
		open.OnClicked += (_, _) => _ = OpenMessageAsync(index);
		row.Append(open);

		// The time, and - on hover - the delete, read and move again.
		Stack tail = Stack.New();
		Label ts = Ui.Label(MailboxService.When(m.Ts), "ory-mx-ts");
		tail.AddNamed(ts, "ts");

		Box acts = Box.New(Orientation.Horizontal, 2);

		(string Action, string Glyph, string Label, bool Regular)[] rowActs = _folder == "trash"
		? [
			("restore", "\uF01C", T("restore"), false),
			("delete", "\uF2ED", T("forever"), false),
		]
		: [
			("archive", "\uF187", T("archiveA"), false),
			("trash", "\uF2ED", T("trashA"), true),
			m.Unread ? ("read", "\uF2B6", T("read"), true) : ("unread", "\uF0E0", T("unread"), true),
		];

		// In trash the row offers restore and permanent delete; elsewhere archive, trash, and read
		// or unread depending on the message's current state.
		foreach ((string a, string glyph, string lbl, bool regular) in rowActs)
		{
			// Done maps the action to its confirmation toast, or null for read and unread, which
			// show no toast.
			acts.Append(IconButton(glyph, lbl, () => _ = ActAsync([m.Id], a, done: Done(a)), regular));
		}
		tail.AddNamed(acts, "hov");
		tail.SetVisibleChildName("ts");
		row.Append(tail);

		EventControllerMotion motion = EventControllerMotion.New();
		motion.OnEnter += (_, _) => tail.SetVisibleChildName("hov");
		motion.OnLeave += (_, _) => tail.SetVisibleChildName("ts");
		row.AddController(motion);

		return row;
	}

	/// <summary>
	/// Actions not listed here, such as read, unread, star and unstar, have no toast text.
	/// </summary>
	private string? Done(string action) => action switch
	{
		"archive" => T("done_archive"),
		"trash" => T("done_trash"),
		"restore" => T("done_restore"),
		"delete" => T("done_delete"),
		"move" => T("done_move"),
		_ => null,
	};

	/// <summary>The same row of icons the web bar gains with a selection.</summary>
	private void DrawSelActs()
	{
		Clear(_selActs);
		// The toolbar is hidden entirely when nothing is selected.
		if (_sel.Count == 0)
		{
			_selActs.SetVisible(false);
			return;
		}
		_selActs.SetVisible(true);
		_selActs.Append(Sep());

		// The ids are copied when the toolbar is drawn; since every selection change redraws it,
		// the copy matches the selection when a button is clicked.
		var ids = _sel.ToList();

		if (_folder == "trash")
		{
			_selActs.Append(IconButton("\uF01C", T("restore"),
				() => _ = ActAsync(ids, "restore", done: T("done_restore"))));
			_selActs.Append(IconButton("\uF2ED", T("forever"),
				() => _ = ActAsync(ids, "delete", done: T("done_delete"))));
		}
		else
		{
			_selActs.Append(IconButton("\uF187", T("archiveA"),
				() => _ = ActAsync(ids, "archive", done: T("done_archive"))));
			_selActs.Append(IconButton("\uF2ED", T("trashA"),
				() => _ = ActAsync(ids, "trash", done: T("done_trash")), regular: true));
		}
		// Unread, read and star apply to the whole selection whatever the folder.
		_selActs.Append(IconButton("\uF0E0", T("unread"),
			() => _ = ActAsync(ids, "unread"), regular: true));
		_selActs.Append(IconButton("\uF2B6", T("read"),
			() => _ = ActAsync(ids, "read"), regular: true));
		_selActs.Append(IconButton("\uF005", T("star"),
			() => _ = ActAsync(ids, "star"), regular: true));

		if (_folder != "trash")
		{
			// Trash has no move target button; messages leave trash through restore.
			_selActs.Append(MoveButton(() => ids, thenList: false));
		}
	}

	/// <summary>
	/// Move to: the system folders plus the user's own ones.
	/// </summary>
	private Widget MoveButton(Func<List<long>> ids, bool thenList)
	{
		// The list of ids comes from a delegate evaluated at click time, so the same builder
		// serves the selection toolbar and a single open message.
		MenuButton button = MenuButton.New();
		button.SetChild(Ui.Fa("\uF07C", 15));
		button.AddCssClass("ory-mx-ib");
		button.SetTooltipText(T("move"));
		Popover pop = Popover.New();
		Box col = Box.New(Orientation.Vertical, 0);
		pop.SetChild(col);
		button.SetPopover(pop);
		// Items are rebuilt each time the popover opens, so targets follow the current folder and
		// the latest own folders.
		pop.OnShow += (_, _) =>
		{
			Clear(col);
			foreach ((string folder, string glyph, bool regular)
				in MailboxService.MoveTargets(_folder, _ownFolders))
			{
				col.Append(MenuItem(glyph, MailboxService.FolderName(folder, L), async () =>
				{
					pop.Popdown();
					// Returns to the list only after a successful move from the reading view; a
					// failed move leaves the message open.
					if (await ActAsync(ids(), "move", folder, done: T("done_move")))
					{
						if (thenList)
						{
							ShowList();
						}
					}
				}, regular));
			}
		};
		return button;
	}

	private async Task<bool> ActAsync(List<long> ids, string action,
		string folder = "", string? done = null)
	{
		// Returns false without a request for an empty id list, a declined permanent delete, or an
		// API error; callers use true to leave the reading view.
		if (ids.Count == 0)
		{
			return false;
		}
		// Only permanent delete asks first; the question includes how many messages it affects.
		if (action == "delete" && !await ConfirmAsync(F("foreverQ", ("n", ids.Count.ToString(CultureInfo.InvariantCulture)))))
		{
			return false;
		}
		try
		{
			await _mail.ActAsync(ids, action, folder);
			if (done is not null)
			{
				Toast(done);
			}
			// The selection is cleared before the reload because the acted-on messages may no
			// longer be in this list.
			_sel.Clear();
			await LoadAsync();
			return true;
		}
		catch (Telronex.Core.Api.ApiException e)
		{
			Console.Error.WriteLine($"mail {action}: " + e.Message);
			Toast(T("err"));
			return false;
		}
	}

	// — an open message ——————————————————————————————————————————————————
	// Back remembers the feed, so the scroll, the pager and the page the
	// user was on are still there when it returns.

	private void ShowList()
	{
		// Clearing _current lets the 30-second refresh run again.
		_current = null;
		_views.SetVisibleChildName("list");
	}

	private async Task OpenMessageAsync(int i)
	{
		// Guards the pager buttons and stale indexes after a reload shrank the list.
		if (i < 0 || i >= _items.Count)
		{
			return;
		}
		MailItem it = _items[i];
		MailItem m;
		try
		{
			// Fetches the full message; the list item lacks at least the fields the reading view
			// needs.
			m = await _mail.OpenAsync(it.Id);
		}
		catch (Telronex.Core.Api.ApiException e)
		{
			Console.Error.WriteLine("mail open: " + e.Message);
			Toast(T("err"));
			return;
		}

		// Marks the list copy read and syncs its star without a reload, so going back shows the
		// change at once.
		_items[i] = it with { Unread = false, Starred = m.Starred };
		_current = (i, m);
		bool inTrash = m.Folder == "trash";

		// — the bar
		Clear(_readBar);
		_readBar.Append(IconButton("\uF060", T("back"), () => { ShowList(); _ = LoadAsync(); }));
		_readBar.Append(Sep());
		// Runs an action on this one message and returns to the list only if it succeeded.
		async Task Gone(string a, string? done)
		{
			if (await ActAsync([m.Id], a, done: done))
			{
				ShowList();
			}
		}
		if (inTrash)
		{
			_readBar.Append(IconButton("\uF01C", T("restore"), () => _ = Gone("restore", T("done_restore"))));
			_readBar.Append(IconButton("\uF2ED", T("forever"), () => _ = Gone("delete", T("done_delete"))));
		}
		else
		{
			_readBar.Append(IconButton("\uF187", T("archiveA"), () => _ = Gone("archive", T("done_archive"))));
			_readBar.Append(IconButton("\uF2ED", T("trashA"), () => _ = Gone("trash", T("done_trash")), regular: true));
		}
		_readBar.Append(Sep());
		_readBar.Append(IconButton("\uF0E0", T("unread"),
			() => _ = Gone("unread", null), regular: true));
		if (!inTrash)
		{
			_readBar.Append(MoveButton(() => [m.Id], thenList: true));
		}
		_readBar.Append(Menu("\uF142", T("more"),
			("\uF35D", T("open"), () => OpenOutside(m))));

		Clear(_readPager);
		// Position across all pages; on page 2 with index 3 this shows 2*50 + 3 + 1 = 104 of the
		// total.
		_readPager.Append(Ui.Label($"{_page * 50 + i + 1} {T("of")} {_total}", "ory-small"));
		Button prev = IconButton("\uF053", "‹",
			() => _ = OpenMessageAsync(i - 1));
		// Previous and next only step within the loaded page: the first and last rows disable them
		// even when other pages exist.
		prev.SetSensitive(i > 0);
		Button nextBtn = IconButton("\uF054", "›",
			() => _ = OpenMessageAsync(i + 1));
		nextBtn.SetSensitive(i < _items.Count - 1);
		_readPager.Append(prev);
		_readPager.Append(nextBtn);

		// — the reading column: one column however wide the window gets,
		// the web view's 1000px measure.
		Clear(_read);

		Box titleRow = Box.New(Orientation.Horizontal, 10);
		titleRow.AddCssClass("ory-mx-h2row");
		Label title = Ui.Label(m.Subject ?? "", "ory-mx-h2");
		title.SetWrap(true);
		title.SetSelectable(true);
		titleRow.Append(title);
		// The folder it's in, unless that is sent.
		if (!string.IsNullOrEmpty(m.Folder) && m.Folder != "sent")
		{
			Label chip = Ui.Label(MailboxService.FolderName(m.Folder, L), "ory-mx-chip");
			chip.SetValign(Align.Center);
			titleRow.Append(chip);
		}
		Box titleSpacer = Box.New(Orientation.Horizontal, 0);
		titleSpacer.SetHexpand(true);
		titleRow.Append(titleSpacer);
		titleRow.Append(IconButton("\uF35D", T("open"),
			() => OpenOutside(m)));
		_read.Append(titleRow);

		// Outgoing mail shows the assistant name as sender; incoming mail prefers the display name
		// and falls back to the address.
		string who = m.Out ? _ai : string.IsNullOrEmpty(m.FromName) ? m.FromAddr ?? "" : m.FromName!;
		string fromAddr = m.FromAddr ?? "";
		Box head = Box.New(Orientation.Horizontal, 12);
		head.AddCssClass("ory-mx-mh");
		Widget avatar = Avatar(who, 40);
		avatar.SetValign(Align.Start);
		head.Append(avatar);

		Box headText = Box.New(Orientation.Vertical, 0);
		headText.SetHexpand(true);
		Label from = Label.New("");
		from.SetMarkup("<b>" + GLib.Functions.MarkupEscapeText(who, -1) + "</b>"
			+ (fromAddr.Length > 0
				? "  <span size='small' alpha='60%'>&lt;" + GLib.Functions.MarkupEscapeText(fromAddr, -1) + "&gt;</span>"
				: ""));
		from.SetXalign(0);
		from.SetWrap(true);
		from.SetSelectable(true);
		from.AddCssClass("ory-mx-name");
		headText.Append(from);

		// "to me …" with the arrow to open the full headers.
		string toWho = m.Out
			? (string.IsNullOrEmpty(m.ToName) ? m.ToAddr ?? "" : m.ToName!)
			: T("me");

		// The full header grid starts hidden and is toggled by the "to" button below.
		var det = Grid.New();
		det.AddCssClass("ory-mx-det");
		det.SetColumnSpacing(8);
		det.SetRowSpacing(2);
		det.SetVisible(false);
		det.SetHalign(Align.Start);
		// The "to" line shows the address alone when there is no display name, otherwise "name
		// <address>".
		List<(string K, string V)> lines =
		[
			(T("from"), who + (fromAddr.Length > 0 ? " <" + fromAddr + ">" : "")),
			(T("to"), string.IsNullOrEmpty(m.ToName) ? m.ToAddr ?? "" : m.ToName + " <" + m.ToAddr + ">"),
		];
		if (!string.IsNullOrEmpty(m.Cc))
		{
			lines.Add((T("cc"), m.Cc!));
		}
		lines.Add((T("date"), MailboxService.Full(m.Ts)));
		lines.Add((T("subject"), m.Subject ?? ""));
		for (int n = 0; n < lines.Count; n++)
		{
			Label k = Ui.Label(lines[n].K + ":", "ory-small");
			k.SetSizeRequest(70, -1);
			// Only the first row, the sender, gets the stronger value style.
			Label vv = Ui.Label(lines[n].V, n == 0 ? "ory-mx-detv" : "ory-small");
			vv.SetWrap(true);
			vv.SetSelectable(true);
			det.Attach(k, 0, n, 1, 1);
			det.Attach(vv, 1, n, 1, 1);
		}

		Button toBtn = Button.New();
		Box toIn = Box.New(Orientation.Horizontal, 4);
		toIn.Append(Ui.Label(T("to").ToLower(CultureInfo.CurrentCulture) + " " + toWho, "ory-small"));
		toIn.Append(Ui.Fa("\uF0D7", 11));
		toBtn.SetChild(toIn);
		toBtn.AddCssClass("ory-mx-to");
		toBtn.SetHalign(Align.Start);
		toBtn.OnClicked += (_, _) => det.SetVisible(!det.GetVisible());
		headText.Append(toBtn);
		headText.Append(det);
		head.Append(headText);

		Box meta = Box.New(Orientation.Horizontal, 2);
		meta.SetValign(Align.Start);
		meta.Append(Ui.Label(MailboxService.Full(m.Ts) + " (" + MailboxService.Rel(m.Ts, L) + ")", "ory-small"));

		Label starIcon = Ui.Fa("\uF005", 15, regular: !m.Starred);
		if (m.Starred)
		{
			starIcon.AddCssClass("ory-mx-star");
		}
		Button star = Button.New();
		star.SetChild(starIcon);
		star.AddCssClass("ory-mx-ib");
		star.SetTooltipText(T(m.Starred ? "unstar" : "star"));
		// Sends the toggle, logs any API error, then reopens the same index so the star and the
		// list copy reflect the server's state.
		star.OnClicked += async (_, _) =>
		{
			try
			{
				await _mail.ActAsync([m.Id], m.Starred ? "unstar" : "star");
			}
			catch (Telronex.Core.Api.ApiException e)
			{
				Console.Error.WriteLine("mail star: " + e.Message);
			}
			await OpenMessageAsync(i);
		};
		meta.Append(star);

		// The composer lands here too - under this message, as on the web -
		// not up at the bar.
		Box cmpHost = Box.New(Orientation.Vertical, 0);
		cmpHost.AddCssClass("ory-mx-indent");

		// The reply/forward row back at the foot, as on web - and the ...
		// menu up here dupes it.
		Box acts = Box.New(Orientation.Horizontal, 10);
		acts.AddCssClass("ory-mx-acts");
		meta.Append(IconButton("\uF3E5", T("reply"), () => OpenMsg("reply")));
		meta.Append(Menu("\uF142", T("more"),
			("\uF3E5", T("reply"), () => OpenMsg("reply")),
			("\uF064", T("forward"), () => OpenMsg("forward")),
			("\uF35D", T("open"), () => OpenOutside(m))));
		head.Append(meta);
		_read.Append(head);

		// The body is rendered from the message's HTML form at a 14.5 point base size.
		Widget body = MailboxBody.Sheet(MailHtml.Of(m), 14.5);
		body.AddCssClass("ory-mx-indent");
		_read.Append(body);
		acts.Append(Pill("\uF3E5", T("reply"), () => OpenMsg("reply")));
		acts.Append(Pill("\uF064", T("forward"), () => OpenMsg("forward")));
		_read.Append(acts);
		_read.Append(cmpHost);

		// The composer underneath the message, in place of the reply row.
		void OpenMsg(string mode)
		{
			// The reply row hides while a composer is open; both the cancel and the sent callbacks
			// empty the host and show it again.
			acts.SetVisible(false);
			Clear(cmpHost);
			cmpHost.Append(new MailboxComposer(_mail, L, _ai, mode, m,
				() =>
				{
					Clear(cmpHost);
					acts.SetVisible(true);
				},
				() =>
				{
					Clear(cmpHost);
					acts.SetVisible(true);
					Toast(T("sent_ok"));
					// Only a successful send reloads the list, after a toast.
					_ = LoadAsync();
				}).Widget);
			// Scrolled down to the composer, where it's been opened.
			GLib.Functions.IdleAdd(200, () =>
			{
				// Runs once from an idle callback so the composer has been laid out and the upper
				// bound includes it before scrolling to the bottom.
				Adjustment adj = _readScroll.GetVadjustment();
				adj.SetValue(adj.GetUpper());
				return false;
			});
		}

		_views.SetVisibleChildName("read");
		// Opening a message, including the next or previous one, always starts scrolled to the
		// top.
		_readScroll.GetVadjustment().SetValue(0);
	}

	/// <summary>
	/// The whole message out to the system viewer - a copy in the temp
	/// folder, so closing it leaves the mailbox alone.
	/// </summary>
	private void OpenOutside(MailItem m)
	{
		try
		{
			// The file name depends only on the message id, so reopening the same message
			// overwrites the earlier copy.
			string path = Path.Combine(Path.GetTempPath(), $"telronex-mail-{m.Id}.html");
			File.WriteAllText(path, MailboxService.Document(m));
			// The path becomes a file URI for the desktop's handler; only IO errors while writing
			// are caught here.
			Gtk.Functions.ShowUri(_toasts.GetRoot() as Gtk.Window, new Uri(path).AbsoluteUri, 0);
		}
		catch (IOException e)
		{
			Console.Error.WriteLine("mail open outside: " + e.Message);
		}
	}

	// — the compose modal ———————————————————————————————————————————————
	// Laid over the whole page, so the folders and the list are covered
	// as well as the reading column.

	private Widget? _modal;

	private void OpenModal(bool manual)
	{
		// Any open compose box is removed first, so at most one modal exists at a time.
		CloseModal();
		// The preset recipient text for the assistant; replacing " ," closes the gap left when the
		// owner name is empty.
		string to = F("ask", ("n", _owner)).Replace(" ,", ",");
		if (_owner.Length == 0)
		{
			// With no owner name, runs of two or more whitespace characters left by the empty slot
			// collapse to one space.
			to = System.Text.RegularExpressions.Regex.Replace(to, @"\s{2,}", " ");
		}

		Box box = Box.New(Orientation.Vertical, 0);
		box.AddCssClass("ory-mx-modal");
		box.SetSizeRequest(560, -1);
		box.SetHalign(Align.End);
		box.SetValign(Align.End);
		box.SetMarginEnd(24);

		Box head = Box.New(Orientation.Horizontal, 2);
		head.AddCssClass("ory-mx-modalhd");
		Label ht = Ui.Label(manual ? T("newmsg") : F("compose"), "ory-mx-modalt");
		ht.SetHexpand(true);
		ht.SetEllipsize(Pango.EllipsizeMode.End);
		head.Append(ht);
		box.Append(head);

		ScrolledWindow body = ScrolledWindow.New();
		body.SetPolicy(PolicyType.Never, PolicyType.Automatic);
		body.SetPropagateNaturalHeight(true);
		body.SetMaxContentHeight(700);
		box.Append(body);

		// The manual variant starts with no preset recipient; the other passes the assistant text
		// built above.
		MailboxComposer composer = new(_mail, L, _ai, "new", null,
			CloseModal,
			() =>
			{
				CloseModal();
				Toast(T("sent_ok"));
				_ = LoadAsync();
			},
			manual ? null : to);
		body.SetChild(composer.Widget);

		// minimise and maximise, as on web
		bool big = false;
		head.Append(IconButton("\uF068", X("min"), () =>
		{
			body.SetVisible(!body.GetVisible());
			// Minimised width is 320; restored width is 1000 when maximised and 560 otherwise.
			box.SetSizeRequest(body.GetVisible() ? big ? 1000 : 560 : 320, -1);
		}));
		head.Append(IconButton("\uF424", X("max"), () =>
		{
			big = !big;
			body.SetVisible(true);
			// Maximised size follows the overlay: on a 900 by 700 overlay the width is min(1000,
			// 846) = 846 and the height 616, with the scroll area capped at 560.
			box.SetSizeRequest(big ? Math.Min(1000, (int)(_overlay.GetWidth() * 0.94)) : 560,
				big ? (int)(_overlay.GetHeight() * 0.88) : -1);
			body.SetMaxContentHeight(big ? (int)(_overlay.GetHeight() * 0.8) : 700);
			box.SetHalign(big ? Align.Center : Align.End);
			box.SetValign(big ? Align.Center : Align.End);
			box.SetMarginEnd(big ? 0 : 24);
			if (big)
				box.AddCssClass("big");
			else
				box.RemoveCssClass("big");
		}));
		head.Append(IconButton("\uF00D", T("discard"), CloseModal));

		// Kept so CloseModal can find and remove this exact widget.
		_modal = box;
		_overlay.AddOverlay(box);
	}

	private void CloseModal()
	{
		// Does nothing beyond resetting the field when no modal is open, which lets OpenModal call
		// it unconditionally.
		if (_modal is not null)
		{
			_overlay.RemoveOverlay(_modal);
		}
		_modal = null;
	}

	private static string X(string key) => Strings.Get(L, "mail.x." + key);

	// — own folders ——————————————————————————————————————————————————

	private async Task AddFolderAsync()
	{
		Entry entry = Entry.New();
		entry.SetPlaceholderText(T("newf"));
		Adw.AlertDialog dialog = Adw.AlertDialog.New(T("newf"), null);
		dialog.SetExtraChild(entry);
		dialog.AddResponse("no", T("discard"));
		dialog.AddResponse("ok", "OK");
		dialog.SetDefaultResponse("ok");
		dialog.SetCloseResponse("no");
		// Bridges the dialog's response signal to an awaitable result; TrySetResult ignores any
		// second response.
		var done = new TaskCompletionSource<bool>();
		dialog.OnResponse += (_, r) => done.TrySetResult(r.Response == "ok");
		dialog.Present(_toasts);
		// Cancel, closing the dialog or a name that is blank after trimming all skip the request.
		if (!await done.Task || entry.GetText().Trim().Length == 0)
		{
			return;
		}
		try
		{
			// A successful add reloads so the new folder appears in the sidebar from the feed.
			await _mail.AddFolderAsync(entry.GetText());
			await LoadAsync();
		}
		catch (Telronex.Core.Api.ApiException e)
		{
			Console.Error.WriteLine("mail folder: " + e.Message);
			Toast(T("err"));
		}
	}

	private async Task DeleteFolderAsync(string name)
	{
		if (!await ConfirmAsync(F("delf", ("f", name))))
		{
			return;
		}
		try
		{
			await _mail.DeleteFolderAsync(name);
			// Deleting the folder being viewed falls back to the inbox before the reload, so the
			// load does not ask for a folder that no longer exists.
			if (_folder == "f:" + name)
			{
				_folder = "inbox";
			}
			await LoadAsync();
		}
		catch (Telronex.Core.Api.ApiException e)
		{
			Console.Error.WriteLine("mail folder delete: " + e.Message);
			Toast(T("err"));
		}
	}

	/// <summary>A yes/no question, answered through an alert dialog.</summary>
	private Task<bool> ConfirmAsync(string question)
	{
		var done = new TaskCompletionSource<bool>();
		Adw.AlertDialog dialog = Adw.AlertDialog.New(null, question);
		dialog.AddResponse("no", T("discard"));
		dialog.AddResponse("yes", "OK");
		dialog.SetResponseAppearance("yes", ResponseAppearance.Destructive);
		dialog.SetCloseResponse("no");
		// Both the default and the close response are "no", so Enter or Escape never confirms the
		// destructive choice.
		dialog.SetDefaultResponse("no");
		dialog.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
		dialog.Present(_toasts);
		return done.Task;
	}

	private void Toast(string text)
	{
		Adw.Toast toast = Adw.Toast.New(text);
		// Three seconds.
		toast.SetTimeout(3);
		_toasts.AddToast(toast);
	}

	// — small parts ——————————————————————————————————————————————————————

	private static Button IconButton(string glyph, string tip, Action click, bool regular = false)
	{
		// Every toolbar icon button shares this shape: a Font Awesome glyph at size 15, a tooltip
		// and one click action.
		Button b = Button.New();
		b.SetChild(Ui.Fa(glyph, 15, regular: regular));
		b.AddCssClass("ory-mx-ib");
		b.SetTooltipText(tip);
		b.OnClicked += (_, _) => click();
		return b;
	}

	private static Button Pill(string glyph, string text, Action click)
	{
		Box inner = Box.New(Orientation.Horizontal, 10);
		inner.Append(Ui.Fa(glyph, 13));
		inner.Append(Label.New(text));
		Button b = Button.New();
		b.SetChild(inner);
		b.AddCssClass("ory-mx-pill");
		b.SetValign(Align.Center);
		b.OnClicked += (_, _) => click();
		return b;
	}

	private static Widget Sep()
	{
		Widget w = Separator.New(Orientation.Vertical);
		w.AddCssClass("ory-mx-sep");
		return w;
	}

	/// <summary>A circle of the sender's own colour with their initial(s) in it.</summary>
	public static Widget Avatar(string name, int size)
	{
		(string initial, string colour) = MailboxService.Avatar(name);
		// The service picks the initials and a colour from the name; white bold text sits on that
		// colour.
		Label l = Label.New("");
		l.SetMarkup("<span foreground='#ffffff' weight='bold'>"
			+ GLib.Functions.MarkupEscapeText(initial, -1) + "</span>");
		l.AddCssClass("ory-mx-av");
		// One class per colour - Gtk.CssProvider takes the style with it.
		l.AddCssClass("c" + colour.TrimStart('#'));
		l.SetSizeRequest(size, size);
		l.SetValign(Align.Center);
		return l;
	}

	/// <summary>A menu item: an icon and its label.</summary>
	private static Button MenuItem(string glyph, string text, Action click, bool regular = false)
	{
		Box inner = Box.New(Orientation.Horizontal, 10);
		Label ic = Ui.Fa(glyph, 13, regular: regular);
		ic.SetSizeRequest(16, -1);
		inner.Append(ic);
		inner.Append(Label.New(text));
		Button b = Button.New();
		b.SetChild(inner);
		b.AddCssClass("flat");
		b.OnClicked += (_, _) => click();
		return b;
	}

	/// <summary>A MenuButton whose popover holds labelled rows, not a list.</summary>
	private static Widget Menu(string glyph, string tip,
		params IEnumerable<(string Glyph, string Label, Action Run)> items)
	{
		MenuButton b = MenuButton.New();
		b.SetChild(Ui.Fa(glyph, 15));
		b.AddCssClass("ory-mx-ib");
		b.SetTooltipText(tip);
		Popover pop = Popover.New();
		Box col = Box.New(Orientation.Vertical, 0);
		foreach ((string g, string l, Action click) in items)
		{
			// Each item closes the popover before running its action, so a dialog or view change
			// is not covered by the menu.
			col.Append(MenuItem(g, l, () => { pop.Popdown(); click(); }));
		}
		pop.SetChild(col);
		b.SetPopover(pop);
		return b;
	}
}
