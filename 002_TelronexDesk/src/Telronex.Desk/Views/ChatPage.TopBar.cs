using System.Globalization;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;
using Telronex.Core.Auth;
using Telronex.Core.Panel;
using Telronex.Core.Session;
using Pango;

namespace Telronex.Desk.Views;

// The signed-in page: the top bar (local time, theme/mailbox/bell/language,
// UPGRADE pill, account with photo and the Neura AI credits), the tab strip
// and the conversation below it.
sealed partial class ChatPage
{
	/// <summary>The top bar: the local clock and the
	/// theme/mailbox/bell/language group on the left, then the account group
	/// (UPGRADE, the identity, the Neura AI credits, the dropdown) on the
	/// right.</summary>
	private Widget TopBar(Me? me)
	{
		var bar = Gtk.Box.New(Orientation.Horizontal, 10);
		bar.AddCssClass("ory-topbar");

		// Local time — the user's own clock, left of the icons with its
		// globe and caption. The caption follows the country the user is
		// looking from.
		var left = Gtk.Box.New(Orientation.Horizontal, 8);
		var globe = Ui.Fa("\uF017", 14, true);
		globe.AddCssClass("ory-accent");
		left.Append(globe);
		// The country from the profile comes first, then the system region. When neither resolves,
		// the caption is empty.
		var countryName = AiProfileService.CountryName(me?.Formats?.Country, L)
			?? AiProfileService.CountryName(RegionInfo.CurrentRegion.TwoLetterISORegionName, L);
		var localTime = Gtk.Label.New(countryName is null ? "" : T("top.localTime") + " " + countryName);
		localTime.AddCssClass("ory-clock-label");
		left.Append(localTime);
		_clock.AddCssClass("ory-clock");
		left.Append(_clock);
		left.SetHexpand(true);
		left.SetValign(Align.Center);
		bar.Append(left);

		// The glyph follows the theme in effect when the bar is built.
		var theme = RoundButton(Adw.StyleManager.GetDefault()!.Dark ? "\uF186" : "\uF185", regular: true);
		theme.AddCssClass("ory-sun");
		theme.SetTooltipText(T("top.theme"));
		theme.OnClicked += (_, _) => ToggleTheme();
		bar.Append(theme);

		// Mailbox → Mail's content area inside the shell.
		var mail = RoundButton("\uF0E0", regular: true);
		mail.SetTooltipText(T("top.mailbox"));
		mail.OnClicked += (_, _) => OpenMailbox();
		bar.Append(mail);

		var bellWrap = Gtk.Overlay.New();
		var bell = RoundButton("\uF0F3", regular: true);
		bell.SetTooltipText(T("top.notifs"));
		bell.OnClicked += (_, _) => _ = BellAsync(bell);
		bellWrap.SetChild(bell);
		_bellCount.AddCssClass("ory-bell-badge");
		_bellCount.SetHalign(Align.End);
		_bellCount.SetValign(Align.Start);
		_bellCount.SetVisible(false);
		bellWrap.AddOverlay(_bellCount);
		TelronexApp.UnreadChanged += SetBellCount;
		// TelronexApp.UnreadChanged is raised from outside this page, so the handler comes off
		// when the badge is unrealized. Without that, a page that is gone would keep its label in
		// the event's handlers and go on receiving unread counts.
		_bellCount.OnUnrealize += (_, _) => TelronexApp.UnreadChanged -= SetBellCount;
		bar.Append(bellWrap);

		var langPart = Gtk.Box.New(Orientation.Horizontal, 7);
		langPart.Append(Ui.Fa("\uF0AC", 13));
		// Br shows as "BR" and not as its language code.
		langPart.Append(Gtk.Label.New(L == Lang.Br ? "BR" : Strings.Code(L).ToUpperInvariant()));
		langPart.Append(Ui.Fa("\uF078", 10));
		var lang = Gtk.Button.New();
		lang.SetChild(langPart);
		lang.AddCssClass("ory-pill");
		lang.AddCssClass("ory-pill-btn");
		lang.SetTooltipText(T("top.lang"));
		lang.SetValign(Align.Center);
		lang.OnClicked += (_, _) => LangMenu(lang);
		bar.Append(lang);

		_upgrade.SetLabel(T("top.upgrade"));
		_upgrade.AddCssClass("ory-upgrade");
		_upgrade.SetValign(Align.Center);
		_upgrade.OnClicked += (_, _) => OpenPage("billing", "/billing#plans");
		bar.Append(_upgrade);

		var acct = Gtk.Box.New(Orientation.Horizontal, 2);
		acct.AddCssClass("ory-account");
		// Falls back to "?" only when all three values are null.
		_initial.SetText((me?.RealName ?? me?.FullName ?? me?.Email ?? "?").Substring(0, 1).ToUpperInvariant());
		_initial.AddCssClass("ory-initial");
		var account = Gtk.Button.New();
		// The profile photo over the initial; the initial fills in until it
		// loads.
		var avatarStack = Gtk.Overlay.New();
		avatarStack.SetChild(_initial);
		_accountPhoto.SetPixelSize(34);
		_accountPhoto.SetOverflow(Overflow.Hidden);
		_accountPhoto.AddCssClass("ory-avatar");
		_accountPhoto.SetVisible(false);
		avatarStack.AddOverlay(_accountPhoto);
		account.SetChild(avatarStack);
		account.AddCssClass("ory-account-part");
		account.SetTooltipText(T("top.account"));
		account.OnClicked += (_, _) => OpenPage("account");
		acct.Append(account);
		var credits = Gtk.Box.New(Orientation.Horizontal, 8);
		var bolt = Ui.Fa("\uF0E7", 14.0);
		bolt.AddCssClass("ory-bolt");
		credits.Append(bolt);
		_credits.AddCssClass("ory-credits");
		credits.Append(_credits);
		var creditsBtn = Gtk.Button.New();
		creditsBtn.SetChild(credits);
		creditsBtn.AddCssClass("ory-account-part");
		creditsBtn.SetTooltipText(T("top.billing"));
		creditsBtn.OnClicked += (_, _) => OpenPage("billing");
		acct.Append(creditsBtn);
		// The dropdown — my account / AI / plan / usage / team /
		// settings / help / accounts / add account / sign out.
		var chevron = Gtk.Button.New();
		chevron.SetChild(Ui.Fa("\uF078", 11));
		chevron.AddCssClass("ory-account-part");
		chevron.SetTooltipText(T("cm.menu"));
		chevron.OnClicked += async (_, _) => await AccountMenuAsync(chevron);
		acct.Append(chevron);
		acct.SetValign(Align.Center);
		bar.Append(acct);

		return bar;
	}

	/// <summary>Fires when a different language is picked in the language
	/// menu, with the conversation that is open.</summary>
	public event Action<Lang, ChatThread?>? LangPicked;

	/// <summary>Fires after the user signed out from the account
	/// menu.</summary>
	public event Action? SignOutRequested;

	/// <summary>Fires when the user picks another saved account from the
	/// menu — the host owns the session swap and tells this page to
	/// follow.</summary>
	public event Action<string>? SwitchAccountRequested;

	/// <summary>The host shows the sign-in screen again so the user can add a
	/// different account; the saved list stays intact so they can switch
	/// back.</summary>
	public event Action? AddAccountRequested;

	/// <summary>The language dropdown; picking a language other than the
	/// current one raises LangPicked.</summary>
	private void LangMenu(Widget anchor)
	{
		var list = Gtk.Box.New(Orientation.Vertical, 2);
		var pop = Gtk.Popover.New();
		foreach (var item in Strings.Languages)
		{
			var lang = item.Lang;
			var btn = Gtk.Button.NewWithLabel(item.NativeName + (lang == L ? " ✓" : ""));
			btn.AddCssClass("flat");
			var picked = lang;
			btn.OnClicked += (_, _) =>
			{
				pop.Popdown();
				if (picked != L) LangPicked?.Invoke(picked, _thread);
			};
			list.Append(btn);
		}
		pop.SetChild(list);
		pop.SetParent(anchor);
		// The popover is detached on idle after it closes, as the account menu does; returning
		// false makes the callback run once.
		pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(200, () =>
		{
			pop.Unparent();
			return false;
		});
		pop.Popup();
	}

	/// <summary>Loads the account menu — the plan, the AI name, the team
	/// flag, and the account photo.</summary>
	private async Task LoadMenuAsync()
	{
		try
		{
			var menu = await AccountMenu.LoadAsync(Services.Api, Services.Session.Me);
			_menu = menu;
			_upgrade.SetVisible(_menu.Upgrade);
			_initial.SetText(_menu.Name.Substring(0, 1).ToUpperInvariant());
			if (!string.IsNullOrEmpty(_menu.AvatarUrl))
				Ui.LoadAsync(new Uri(TelronexApi.BaseUri, _menu.AvatarUrl), t =>
				{
					_accountPhoto.SetFromPaintable(t);
					_accountPhoto.SetVisible(true);
				});
		}
		catch (ApiException ex)
		{
			Console.Error.WriteLine("account menu: " + ex.Message);
		}
	}

	/// <summary>The account dropdown: my account (with Verified when the
	/// account is), the AI, the plan with the Neura AI credits and "Get
	/// more", usage, team, settings, help, the accounts to switch between,
	/// add account, log out.</summary>
	private async Task AccountMenuAsync(Widget anchor)
	{
		// The first open waits for the menu data. Later opens draw from the cached _menu and
		// refresh it in the background, so a change shows on the next open.
		if (_menu is null) await LoadMenuAsync();
		else _ = LoadMenuAsync(); // refresh behind the open menu
		var me = _menu;
		var col = Gtk.Box.New(Orientation.Vertical, 2);
		col.SetSizeRequest(290, -1);
		var pop = Gtk.Popover.New();
		var accountName = me?.Name ?? Services.Session.Me?.Email ?? "";
		// An empty name shows "?" instead of failing on Substring.
		var initial = Gtk.Label.New(accountName.Length > 0 ? accountName.Substring(0, 1).ToUpperInvariant() : "?");
		initial.AddCssClass("ory-initial");
		var account = Gtk.Box.New(Orientation.Vertical, 0);
		var verifiedTag = Gtk.Box.New(Orientation.Horizontal, 6);
		verifiedTag.Append(Ui.Label(accountName, "ory-ai-vname"));
		var verifiedIcon = Ui.Fa("\uF058", 12);
		verifiedIcon.AddCssClass("ory-verified");
		// The icon stays hidden until MarkVerifiedAsync, which is not awaited, decides whether to
		// show it.
		verifiedIcon.SetVisible(false);
		verifiedTag.Append(verifiedIcon);
		account.Append(verifiedTag);
		_ = MarkVerifiedAsync(verifiedIcon);
		account.Append(Ui.Label(me?.Plan ?? "", "ory-small"));

		col.Append(MenuRow(initial, account, true,
			() => OpenPage("account")));
		var aiImage = Ui.Avatar(34);
		LoadAvatar(aiImage);
		var ai = Gtk.Box.New(Orientation.Vertical, 0);
		ai.Append(Ui.Label(T("nav.ai"), "ory-small"));
		// The id is appended only when it is present; the name falls back to _ai.
		var aiName = Ui.Label((me?.AiName ?? _ai) + (string.IsNullOrEmpty(me?.OryId) ? "" : "  ·  " + me.OryId), "ory-ai-vname");
		aiName.SetEllipsize(EllipsizeMode.End);
		aiName.SetMaxWidthChars(28);
		ai.Append(aiName);
		col.Append(MenuRow(aiImage, ai, true,
			() => OpenPage("ai")));

		// The credits panel (.ory-menu-credits): the bolt, the number, the
		// period word, Get more (the plans page).
		var creditsPanel = Gtk.Box.New(Orientation.Horizontal, 6);
		creditsPanel.AddCssClass("ory-menu-credits");
		var bolt = Ui.Fa("\uF0E7", 12);
		bolt.AddCssClass("ory-bolt");
		creditsPanel.Append(bolt);
		// A missing credit count shows 0. N0 adds the group separators of the UI language, so
		// 12500 reads "12,500" in English.
		creditsPanel.Append(Ui.Label((me?.Credits ?? 0).ToString("N0", L.Culture), "ory-ai-vname"));
		// Any period other than weekly or daily, null included, reads as per month.
		var period = Ui.Label(T(me?.Period switch
		{
			"weekly" => "top.perWeek",
			"daily" => "top.perDay",
			_ => "top.perMonth",
		}), "ory-small");
		period.SetHexpand(true);
		creditsPanel.Append(period);
		var getMore = Gtk.Button.NewWithLabel(T("top.getmore"));
		getMore.AddCssClass("ory-cm-link");
		getMore.OnClicked += (_, _) =>
		{
			pop.Popdown();
			OpenPage("billing", "/billing#plans");
		};
		creditsPanel.Append(getMore);
		col.Append(creditsPanel);

		col.Append(MenuRow("\uE0E3", T("top.usage"),
			() => ShowUsageAsync(anchor), false));
		if (me?.Team == true)
			col.Append(MenuRow("\uF500", T("top.team"),
				() => OpenPage("account", "/account#team"), false));
		col.Append(MenuRow("\uF013", T("top.setting"),
			() => OpenPage("account"), false));
		col.Append(MenuRow("\uF059", T("top.help"),
			() => Ui.OpenUri("https://help.example/" + (L == Lang.Br ? "pt?lang=br" : Strings.Code(L))), true));
		col.Append(Ui.Line());
		// The accounts on this device. The current one is marked; each of
		// the others switches to it.
		var accountsLabel = Ui.Label(T("top.accounts").ToUpper(L.Culture), "ory-tiny");
		accountsLabel.SetXalign(0);
		accountsLabel.SetMarginStart(10);
		col.Append(accountsLabel);
		foreach (var a in Services.Accounts.All)
		{
			// Matched by Id; with no session, no account counts as current.
			var isCurrent = a.Id == Services.Session.Me?.Id;
			var info = Gtk.Box.New(Orientation.Vertical, 0);
			info.SetHexpand(true);
			var name = Ui.Label(a.Name, "ory-ai-vname");
			name.SetXalign(0);
			name.SetEllipsize(EllipsizeMode.End);
			info.Append(name);
			var email = Ui.Label(a.Email, "ory-small");
			email.SetXalign(0);
			email.SetEllipsize(EllipsizeMode.End);
			info.Append(email);
			// The current account gets a check mark and a plain box instead of a button, so it
			// cannot be clicked.
			var trailing = isCurrent ? Ui.Fa("\uF00C", 12) : Ui.Label(T("top.switch"), "ory-cm-link");
			if (isCurrent)
			{
				var row = Gtk.Box.New(Orientation.Horizontal, 10);
				Ui.Margins(row, 10, 8, 10, 8);
				row.Append(info);
				row.Append(trailing);
				col.Append(row);
				continue;
			}
			var id = a.Id;
			col.Append(MenuRow(info, trailing, false,
				() =>
				{
					pop.Popdown();
					SwitchAccountRequested?.Invoke(id);
				}));
		}
		col.Append(MenuRow("\uF234", T("top.addAccount"),
			() =>
			{
				pop.Popdown();
				AddAccountRequested?.Invoke();
			}, false));

		col.Append(Ui.Line());
		col.Append(MenuRow("\uF2F5", T("top.logout"), async () =>
		{
			pop.Popdown();
			// Logout finishes before the event is raised, so the host handles a session that is
			// already cleared.
			await Services.Logout();
			SignOutRequested?.Invoke();
		}, false));

		pop.SetChild(col);
		// Joined to the anchor like every other popover here — an unparented
		// popover trips GTK's css-node assert.
		pop.SetParent(anchor);
		// Unparenting waits for an idle callback so the popover can finish closing before it is
		// detached. The 200 is the idle priority, not a delay, and returning false runs the
		// callback once.
		pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(200, () =>
		{
			pop.Unparent();
			return false;
		});
		pop.Popup();
	}

	/// <summary>The mailbox dropdown: the newest notifications first, each
	/// one removable. <paramref name="full"/> lists every message instead of
	/// the latest 20; Clear all dismisses them.</summary>
	private async Task BellAsync(Widget anchor, bool full = false, Popover? reuse = null)
	{
		// With reuse, Show all rebuilds the contents of the popover that is already open. Only a
		// new popover gets parented and popped up, at the end.
		var pop = reuse ?? Gtk.Popover.New();
		var list = Gtk.Box.New(Orientation.Vertical, 2);
		Ui.Margins(list, 8, 8, 8, 8);
		list.SetSizeRequest(360, -1);
		list.Append(Ui.Label(T("top.notifs"), "ory-dash-title"));
		// One PanelService instance serves the per-row dismiss and the Clear all handlers below.
		var panel = new PanelService(Services.Api);
		try
		{
			var res = await panel.NotificationsAsync(full);
			// The newest first.
			var items = res.Items.OrderByDescending(i => i.Ts).ToList();
			foreach (var n in full ? items : items.Take(20))
			{
				var line = Gtk.Box.New(Orientation.Vertical, 2);
				Ui.Margins(line, 8, 0, 8, 0);
				// The notification's own glyph, in its colour, sits before the
				// title.
				var (notifGlyph, notifFamily, notifTint) = NotifIcon.Of(n);
				var titleLine = Gtk.Box.New(Orientation.Horizontal, 6);
				var notifIcon = Gtk.Label.New("");
				var notifFont = notifFamily == "FaBrands" ? "Font Awesome 6 Brands"
					: notifFamily == "FaRegular" ? "Font Awesome 6 Free Regular"
					: "Font Awesome 6 Free Heavy";
				notifIcon.SetMarkup($"<span font_desc='{notifFont} 12px'{(notifTint is null ? "" : " foreground='" + notifTint + "'")}>{notifGlyph}</span>");
				notifIcon.AddCssClass("ory-fa");
				titleLine.Append(notifIcon);
				titleLine.Append(Ui.Label(n.Title ?? "TELRONEX", "ory-ai-vname", true));
				line.Append(titleLine);
				if (!string.IsNullOrWhiteSpace(n.Body))
				{
					var body = Ui.Label(n.Body, "ory-ai-hint", true);
					body.SetLines(3);
					body.SetEllipsize(EllipsizeMode.End);
					line.Append(body);
				}
				// Ts is in Unix seconds. It is shown in local time as day/month, whatever the UI
				// language.
				line.Append(Ui.Label(DateTimeOffset.FromUnixTimeSeconds(n.Ts).ToLocalTime()
					.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture), "ory-tiny"));
				var row = Gtk.Button.New();
				row.SetChild(line);
				row.AddCssClass("flat");
				row.SetHexpand(true);
				row.SetTooltipText(n.Title ?? "");
				var item = n;
				row.OnClicked += (_, _) =>
				{
					pop.Popdown();
					OpenNotification(item);
				};
				// Removes one notification from the mailbox.
				var remove = Gtk.Button.NewFromIconName("window-close-symbolic");
				remove.AddCssClass("flat");
				remove.SetValign(Align.Start);
				remove.SetTooltipText(T("top.notifsRemove"));
				Gtk.Box notifLine = Gtk.Box.New(Orientation.Horizontal, 0);
				notifLine.Append(row);
				notifLine.Append(remove);
				remove.OnClicked += async (_, _) =>
				{
					// The row leaves the list at once, without waiting for the server call.
					list.Remove(notifLine);
					await panel.DismissAsync(item.Id);
				};
				list.Append(notifLine);
			}
			// This tests the full sorted list, not the 20 shown, so the buttons appear whenever
			// the server has any notification.
			if (items.Count == 0)
				list.Append(Ui.Label(T("top.notifsNone"), "ory-ai-hint"));
			else
			{
				var actions = Gtk.Box.New(Orientation.Horizontal, 8);
				actions.SetHomogeneous(true);
				actions.SetMarginTop(8);
				if (!full)
				{
					var showAll = Gtk.Button.NewWithLabel(T("top.notifsAll"));
					showAll.OnClicked += async (_, _) => await BellAsync(anchor, full: true, pop);
					actions.Append(showAll);
				}
				var clear = Gtk.Button.NewWithLabel(T("top.notifsClear"));
				clear.OnClicked += async (_, _) =>
				{
					await panel.DismissAllAsync();
					while (list.GetFirstChild() is { } child) list.Remove(child);
					list.Append(Ui.Label(T("top.notifsNone"), "ory-ai-hint"));
				};
				actions.Append(clear);
				list.Append(actions);
			}
		}
		catch (ApiException ex)
		{
			// Only ApiException is caught here; the error label takes the place of the entries.
			Console.Error.WriteLine("bell: " + ex.Message);
			list.Append(Ui.Label(T("chat.noNet"), "ory-error"));
		}
		// A mailbox longer than the window scrolls.
		var scroll = Gtk.ScrolledWindow.New();
		// Scrolls vertically only. The popover grows with its content up to 460 px and scrolls
		// beyond that.
		scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
		scroll.SetMaxContentHeight(460);
		scroll.SetPropagateNaturalHeight(true);
		scroll.SetChild(list);
		pop.SetChild(scroll);
		// A reused popover is already parented and showing; parenting it again would attach it
		// twice.
		if (reuse is null) { pop.SetParent(anchor); pop.Popup(); }
	}

	/// <summary>Routes a mailbox notification: pages through the shell,
	/// external links to the browser, conversations into the composer, and
	/// anything it cannot place opens as a detail page of its own.</summary>
	public void OpenNotification(NotifItem n)
	{
		var target = NotifRoute.Map(n.Url);
		switch (target.Kind)
		{
			case NotifTargetKind.Page:
				OpenPage(target.Page!, target.Path);
				return;
			case NotifTargetKind.External when target.Url is not null:
				Ui.OpenUri(target.Url);
				return;
			// Only a path that parses as an int opens a conversation. Any other path falls through
			// to the detail page, as does an External target without a Url.
			case NotifTargetKind.Conversation
				when int.TryParse(target.Path, out var mailboxMemberId):
				// A conversation lives in the chat composer, not the shell's
				// content area — so open it directly.
				SetPanelMode(false, null);
				ShowConversation();
				_ = FollowAsync(mailboxMemberId);
				return;
		}
		// Reached for every target the switch did not return on.
		NotificationDetail.Show(Widget, L, n, target.Url);
	}

	/// <summary>Opens "Notifications" in the settings menu — Settings ›
	/// Mailbox.</summary>
	public void OpenNotificationSettings() => OpenPage("account", "/account#sec-notif");

	/// <summary>A frame from the AiBar's native surface:
	/// `conversation` — a conversation to open in the composer here;
	/// `url` — a page or an external link to route.</summary>
	public void OpenFromBar(string? conversationId, string? url)
	{
		// A conversation id takes precedence, and the url is then ignored.
		if (!string.IsNullOrEmpty(conversationId))
		{
			_ = OpenBarConversationAsync(conversationId);
			return;
		}
		// Unlike OpenNotification, a target that is neither a page nor an external link is
		// dropped, with no detail page.
		var target = NotifRoute.Map(url);
		if (target.Kind == NotifTargetKind.Page)
			OpenPage(target.Page!, target.Path);
		else if (target.Kind == NotifTargetKind.External && target.Url is not null)
			Ui.OpenUri(target.Url);
	}

	/// <summary>
	/// Opens a conversation passed in from the AiBar. Network and API failures are only logged.
	/// </summary>
	private async Task OpenBarConversationAsync(string id)
	{
		try
		{
			await OpenAsync(id);
		}
		catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
		{
			Console.Error.WriteLine("bar conversation: " + ex.Message);
		}
		// The conversation list reloads even when opening failed, because the catch above does not
		// rethrow.
		await LoadConvsAsync();
	}

	/// <summary>One row of the account menu: a leading widget, the middle
	/// that takes the width, an optional chevron; a tap closes the menu
	/// and runs the action.</summary>
	private static Gtk.Button MenuRow(Widget left, Widget middle, bool chevron, Action click)
	{
		var line = Gtk.Box.New(Orientation.Horizontal, 10);
		line.Append(left);
		middle.SetHexpand(true);
		line.Append(middle);
		if (chevron) line.Append(Ui.Fa("\uF054", 10));
		var btn = Gtk.Button.New();
		btn.SetChild(line);
		btn.AddCssClass("flat");
		btn.AddCssClass("ory-menu-row");
		btn.OnClicked += (_, _) =>
		{
			// Closes the nearest popover above the row before running the action, so a row needs
			// no reference to its menu.
			for (var w = btn.GetParent(); w is not null; w = w.GetParent())
				if (w is Gtk.Popover p) { p.Popdown(); break; }
			click();
		};
		return btn;
	}

	/// <summary>An icon-and-text row of the account menu.</summary>
	private static Gtk.Button MenuRow(string glyph, string text, Action click, bool regular = false) =>
		MenuRow(Ui.Fa(glyph, 13, regular), Ui.Label(text, "ory-menu-text"), false, click);

	/// <summary>The AI mailbox, as a panel page.</summary>
	public void OpenMailbox() => SetPanelMode(true, "mailbox");

	/// <summary>The unread count on the bell; hidden at none.</summary>
	private void SetBellCount(int n)
	{
		// Counts above 99 collapse, so 150 shows "99+". Zero or less hides the badge.
		_bellCount.SetText(n > 99 ? "99+" : n.ToString(CultureInfo.InvariantCulture));
		_bellCount.SetVisible(n > 0);
	}

	/// <summary>Usage from the account menu: the usage card in the chat,
	/// as the sidebar's usage row opens it.</summary>
	private Task ShowUsageAsync(Widget anchor) => ShowCardAsync("usage");

	/// <summary>A round icon button of the top bar (web .ory-round) — the
	/// light/dark, mailbox and notification buttons all look the
	/// same.</summary>
	private static Gtk.Button RoundButton(string glyph, bool regular = false)
	{
		var b = Gtk.Button.New();
		b.SetChild(Ui.Fa(glyph, 15, regular));
		b.AddCssClass("ory-round");
		b.SetValign(Align.Center);
		return b;
	}

	/// <summary>
	/// The tab strip. Each item is (glyph, label key, regular style, page name), and the order sets
	/// the indices MarkTab uses.
	/// </summary>
	private Widget Tabs()
	{
		var row = Gtk.Box.New(Orientation.Horizontal, 0);
		row.SetHomogeneous(true);
		row.AddCssClass("ory-tabs");
		var items = new[]
		{
			("\uF015", "nav.dashboard", false, "dashboard"),
			("\uF83E", "nav.activity", false, "activity"),
			("\uF007", "nav.ai", true, "ai"),
			("\uF2DB", "nav.brain", false, "brain"),
			("\uF1E6", "nav.connectors", false, "integrations"),
			("\uE2CA", "nav.kits", false, "kits"),
		};
		for (var k = 0; k < items.Length; k++)
		{
			var content = Gtk.Box.New(Orientation.Horizontal, 7);
			content.SetHalign(Align.Center);
			content.Append(Ui.Fa(items[k].Item1, 13.0, items[k].Item3));
			content.Append(Gtk.Label.New(T(items[k].Item2)));
			if (items[k].Item4 == "dashboard") content.Append(_suggBadge);
			var btn = Gtk.Button.New();
			btn.SetChild(content);
			btn.AddCssClass("ory-tab");
			var page = items[k].Item4;
			// Outside the conversation a tab switches the panel mode; while
			// the conversation is shown the tab is entered and the
			// conversation stays open.
			btn.OnClicked += (_, _) =>
			{
				if (_modes.GetVisibleChildName() != "chat") SetPanelMode(true, page);
				else EnterTab(page);
			};
			row.Append(btn);
			_tabs.Add(btn);
		}
		// Index 0 is the dashboard, the first item.
		MarkTab(0);
		return row;
	}

	/// <summary>
	/// Puts "active" on the tab at the given index and takes it off the rest. An index out of range
	/// leaves no tab active.
	/// </summary>
	private void MarkTab(int active)
	{
		for (var k = 0; k < _tabs.Count; k++)
		{
			if (k == active) _tabs[k].AddCssClass("active");
			else _tabs[k].RemoveCssClass("active");
		}
	}
}
