/*
 * Shows support tickets in one scrolling panel with three views: the ticket list, a form for a new
 * ticket, and one ticket with its conversation and a reply box. Open parses a path and picks the
 * view. Each view starts by calling Head, which empties the shared _body, so only one view is on
 * screen at a time. The async views load through TicketsService and drop their results if another
 * view replaced them while the request ran. Creating or replying reloads the matching view instead
 * of editing what is already on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gtk;
using Telronex.Core.Crm;
using Telronex.Core.Api;
using Telronex.Core.Help;
using Telronex.Core.I18n;
namespace Telronex.Desk.Views
{

	/// <summary>
	/// Help → Tickets: the list of support tickets, a form for a new one, and a single ticket with
	/// its replies and the reply box underneath.
	/// </summary>
	sealed class TicketsPage : IPanelPage
	{
		public Widget Widget => _root;

		/// <summary>
		/// Every view fills _body, which sits inside _root, so switching views means clearing and
		/// refilling this one box.
		/// </summary>
		readonly TicketsService _svc = new(Services.Api);
		readonly Box _body = BrainUi.VBox(10);
		readonly ScrolledWindow _root = ScrolledWindow.New();

		public TicketsPage(System.Action<string, string> openPage)
		{
			_body.SetMarginTop(26);
			_body.SetMarginBottom(40);
			_body.SetMarginStart(30);
			_body.SetMarginEnd(26);
			_body.SetSizeRequest(-1, -1);
			var column = BrainUi.VBox(0);
			column.Append(_body);
			// Text wraps, so the panel never scrolls sideways; it scrolls up and down only when
			// the content is taller than the panel.
			_root.SetPolicy(PolicyType.Never, PolicyType.Automatic);
			_root.SetChild(column);
		}

		static string K(string key) => BrainUi.T("tk." + key);

		public void Open(string path)
		{
			// Query and fragment are cut off and the slashes trimmed before splitting, so
			// "/tickets/abc?x=1" becomes ["tickets","abc"] and opens ticket "abc". "tickets/new"
			// opens the form, and anything else, including null, shows the list.
			var p = (path ?? "").Split('?', '#')[0].Trim('/').Split('/');
			if (p.Length >= 2 && p[0] == "tickets" && p[1] == "new")
				ShowNew();
			else if (p.Length >= 2 && p[0] == "tickets" && p[1].Length > 0)
				_ = ShowOneAsync(p[1]);
			else
				_ = ShowListAsync();
		}

		/// <summary>
		/// Clearing _body here is what the stale checks in the async views depend on, because it
		/// detaches their loading label.
		/// </summary>
		void Head(string title, string sub, Widget action = null)
		{
			// One row: the page's header on the left and its action beside it.
			BrainUi.Clear(_body);
			var row = BrainUi.HBox(12);
			var head = BrainUi.PageHead("\uF590", title, sub);
			head.SetHexpand(true);
			row.Append(head);
			if (action is not null)
			{
				action.SetValign(Align.Start);
				row.Append(action);
			}
			_body.Append(row);
		}

		static Label Badge(string text, string color)
		{
			var l = Label.New(null);
			// The text is escaped because it goes into Pango markup, where a "<" or "&" in a label
			// would otherwise break the span.
			l.SetMarkup($"<span foreground=\"{color}\" weight=\"bold\">{GLib.Functions.MarkupEscapeText(text, -1)}</span>");
			l.AddCssClass("ory-tk-badge");
			l.SetValign(Align.Center);
			return l;
		}

		/// <summary>
		/// Any status not listed here, such as "closed", gets the neutral grey.
		/// </summary>
		static string StatusColor(string s) => s switch
		{
			"open" => "#22c55e",
			"pending" => "#f59e0b",
			"resolved" => "#3b82f6",
			_ => "#94a3b8"
		};

		/// <summary>
		/// Priorities other than urgent, high and low fall through to the indigo default.
		/// </summary>
		static string PriorityColor(string p) => p switch
		{
			"urgent" => "#ef4444",
			"high" => "#f97316",
			"low" => "#94a3b8",
			_ => "#6366f1"
		};

		/// <summary>
		/// Uses the translated name when the language has one for this code and otherwise shows the
		/// raw code, so a new status from the server still shows.
		/// </summary>
		static string Status(string s) =>
			Strings.Has(TelronexApp.Lang, "tk.st_" + s) ? K("st_" + s) : s ?? "";

		static string Priority(string p) =>
			Strings.Has(TelronexApp.Lang, "tk.p_" + p) ? K("p_" + p) : p ?? "";

		static string Category(string c) =>
			Strings.Has(TelronexApp.Lang, "tk.c_" + c) ? K("c_" + c) : c ?? "";

		static Label Line(string text, string css)
		{
			// Wrap rather than cut: a long subject on the list is the way to open it and the whole
			// of a ticket is its own page.
			var l = Ui.Label(text, css, true);
			l.SetXalign(0f);
			return l;
		}

		async Task ShowListAsync()
		{
			var addButton = BrainUi.Btn("\uF067", K("new"));
			addButton.OnClicked += (_, _) => ShowNew();
			var helpButton = BrainUi.Btn("\uF059", K("help"));
			helpButton.OnClicked += (_, _) => Ui.OpenUri("https://help.telronex.com");
			var actions = BrainUi.HBox(8);
			actions.Append(helpButton);
			actions.Append(addButton);
			Head(K("title"), K("sub"), actions);

			var wait = BrainUi.Muted(K("loading"));
			_body.Append(wait);
			List<Ticket> tickets;
			try { tickets = await _svc.ListAsync(); }
			catch (ApiException ex)
			{
				Console.Error.WriteLine("tickets: " + ex.Message);
				// If a different view has already cleared _body, the error message is not added on
				// top of it.
				if (wait.GetParent() != _body) return;
				_body.Remove(wait);
				_body.Append(BrainUi.Muted(BrainUi.T("chat.sorry")));
				return;
			}
			// The loading label's parent serves as a token: Head detached it if another view
			// replaced this one.
			if (wait.GetParent() != _body) return;   // another page opened while the list loaded
			_body.Remove(wait);

			if (tickets.Count == 0)
			{
				var empty = BrainUi.VBox(6);
				empty.SetMarginTop(30);
				empty.Append(Ui.Label(K("empty_h"), "ory-tk-emptyh", false));
				empty.Append(Ui.Label(K("empty_p"), "ory-b-muted", true));
				_body.Append(empty);
				return;
			}

			foreach (var t in tickets)
			{
				var inner = BrainUi.VBox(4);
				inner.SetHexpand(true);
				var first = BrainUi.HBox(8);
				first.Append(Line(t.Subject ?? "", "ory-tk-subject"));
				first.Append(Badge(Priority(t.Priority), PriorityColor(t.Priority)));
				inner.Append(first);
				// The row says which side spoke last.
				var last = t.LastReplyBy == "admin" ? K("last_admin") : K("last_user");
				inner.Append(Line(
					$"#{t.ShortId} · {t.ReplyCount} {K("replies")} · {last} · {ActivityBText.DateTimeText(t.UpdatedAt)}",
					"ory-b-muted"));

				var button = Button.New();
				var outer = BrainUi.HBox(12);
				outer.Append(inner);
				outer.Append(Badge(Status(t.Status), StatusColor(t.Status)));
				button.SetChild(outer);
				button.AddCssClass("ory-tk-item");
				// Copies the id so the click handler keeps only this string and not the ticket
				// object.
				var id = t.Id;
				button.OnClicked += (_, _) => _ = ShowOneAsync(id);
				_body.Append(button);
			}
		}

		void ShowNew()
		{
			var back = BrainUi.Btn("\uF060", K("back"));
			// Back reloads the list from the server rather than reusing the one shown before.
			back.OnClicked += (_, _) => _ = ShowListAsync();
			Head(K("n_title"), K("n_sub"), back);

			var card = BrainUi.VBox(4);
			var subject = BrainUi.Field("", "", 255);
			card.Append(BrainUi.Label(K("subject")));
			card.Append(subject);

			// Both drop-downs are built from the service's arrays in order, so the selected
			// position later maps straight back to the value sent.
			var categories = Gtk.DropDown.NewFromStrings(TicketsService.Categories.Select(Category).ToArray());
			var priorities = Gtk.DropDown.NewFromStrings(TicketsService.Priorities.Select(Priority).ToArray());
			// The form opens with the second priority selected, not the first.
			priorities.SetSelected(1);

			var pickers = BrainUi.HBox(12);
			var catBox = BrainUi.VBox(0); catBox.SetHexpand(true);
			catBox.Append(BrainUi.Label(K("cat"))); catBox.Append(categories);
			var priBox = BrainUi.VBox(0); priBox.SetHexpand(true);
			priBox.Append(BrainUi.Label(K("pri"))); priBox.Append(priorities);
			pickers.Append(catBox);
			pickers.Append(priBox);
			card.Append(pickers);

			var (area, body) = BrainUi.Area("", 160);
			card.Append(BrainUi.Label(K("message")));
			card.Append(BrainUi.Hint(K("")));
			card.Append(area);

			var err = Ui.Label("", "ory-cmb-danger", true);
			err.SetVisible(false);
			card.Append(err);

			var actions = BrainUi.HBox(8);
			actions.SetMarginTop(10);
			var send = BrainUi.SaveBtn("\uF1D8", K("submit"));
			var cancel = BrainUi.Btn("", K("cancel"));
			cancel.OnClicked += (_, _) => _ = ShowListAsync();
			actions.Append(send);
			actions.Append(cancel);
			card.Append(actions);

			send.OnClicked += async (_, _) =>
			{
				err.SetVisible(false);
				var text = BrainUi.TextOf(body);
				// Validation runs before anything is sent; if it fails, only the error label
				// changes and the typed text stays.
				if (!TicketsService.Valid(subject.GetText(), text))
				{
					err.SetText(K("need"));
					err.SetVisible(true);
					return;
				}
				// Disabling the button stops a second click from creating a duplicate ticket. It
				// is re-enabled only on failure, because success replaces the whole form with the
				// list.
				send.SetSensitive(false);
				try
				{
					await _svc.CreateAsync(subject.GetText(), text,
						TicketsService.Categories[(int)categories.GetSelected()],
						TicketsService.Priorities[(int)priorities.GetSelected()]);
					// After the ticket is created, the list is fetched again, so the new ticket
					// appears with the data the server has for it.
					await ShowListAsync();
				}
				catch (ApiException ex)
				{
					Console.Error.WriteLine("ticket new: " + ex.Message);
					err.SetText(K("err"));
					err.SetVisible(true);
					send.SetSensitive(true);
				}
			};

			_body.Append(BrainUi.FormBox(card));
		}

		async Task ShowOneAsync(string id)
		{
			var back = BrainUi.Btn("\uF060", K("back"));
			back.OnClicked += (_, _) => _ = ShowListAsync();
			Head(K("title"), "", back);

			var wait = BrainUi.Muted(K("loading"));
			_body.Append(wait);
			Ticket t;
			// A failed request is turned into null so it falls into the same not-found message as
			// a missing ticket.
			try { t = await _svc.GetAsync(id); }
			catch (ApiException ex)
			{
				Console.Error.WriteLine("ticket: " + ex.Message);
				t = null;
			}
			// Same check as in the list: a page opened during the wait wins and this result is
			// dropped.
			if (wait.GetParent() != _body) return;   // another page opened while the ticket loaded
			_body.Remove(wait);
			if (t is null)
			{
				_body.Append(BrainUi.Muted(K("notfound")));
				return;
			}

			var head = BrainUi.HBox(10);
			head.Append(Line(t.Subject ?? "", "ory-tk-title"));
			head.Append(Badge(Status(t.Status), StatusColor(t.Status)));
			_body.Append(head);
			_body.Append(Line(
				$"#{t.ShortId} · {K("created")} {ActivityBText.DateTimeText(t.CreatedAt)} · {K("pri")}: {Priority(t.Priority)} · {K("cat")}: {Category(t.Category)}",
				"ory-b-muted"));

			// One flat list is the whole conversation: the opening message first, then every
			// reply, support's tinted and tagged so which side said it is never a guess.
			_body.Append(Message(false, t.Body, t.CreatedAt));
			// Null replies are treated as none, so only the opening message is shown.
			foreach (var r in t.Replies ?? new List<TicketReply>())
				_body.Append(Message(r.FromSupport, r.Body, r.CreatedAt));

			// A closed ticket takes no more replies.
			if (t.Status == "closed")
			{
				_body.Append(BrainUi.Muted(K("closed")));
				return;
			}

			var (area, reply) = BrainUi.Area("", 110);
			var send = BrainUi.SaveBtn("\uF1D8", K("reply_btn"));
			var err = Ui.Label("", "ory-cmb-danger", true);
			err.SetVisible(false);
			send.OnClicked += async (_, _) =>
			{
				var text = BrainUi.TextOf(reply);
				// A reply that is empty or only whitespace is ignored without any message.
				if (text.Trim().Length == 0)
					return;
				send.SetSensitive(false);
				try
				{
					await _svc.ReplyAsync(id, text);
					// Reloading the ticket shows the new reply in order and builds a fresh, empty
					// reply box.
					await ShowOneAsync(id);
				}
				catch (ApiException ex)
				{
					Console.Error.WriteLine("ticket reply: " + ex.Message);
					err.SetText(K("reply_err"));
					err.SetVisible(true);
					send.SetSensitive(true);
				}
			};
			var box = BrainUi.VBox(8);
			box.Append(BrainUi.Hint(K("reply_ph")));
			box.Append(area);
			box.Append(err);
			box.Append(send);
			_body.Append(BrainUi.FormBox(box));
		}

		/// <summary>
		/// The support flag picks both the tinted style and the tag, so the two can never disagree
		/// about who wrote a message.
		/// </summary>
		static Gtk.Box Message(bool support, string body, string at)
		{
			var box = BrainUi.VBox(6);
			box.AddCssClass(support ? "ory-tk-msg-admin" : "ory-tk-msg");

			var head = BrainUi.HBox(10);
			head.Append(support
				? Badge(K("admin_tag"), "#6366f1")
				: Ui.Label(K("you"), "ory-tk-you", false));
			head.Append(Ui.Label(ActivityBText.DateTimeText(at), "ory-b-muted2", false));
			box.Append(head);

			var text = Line(body ?? "", "ory-tk-body");
			// Message text is selectable so a user can copy part of a reply.
			text.SetSelectable(true);
			box.Append(text);
			return box;
		}
	}
}
