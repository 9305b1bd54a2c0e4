/*
 * Implements a test chat panel: the constructor stacks a header, a scrolling message list, an
 * input bar and a caller-supplied footer into one vertical box. SendAsync shows the trimmed
 * question as an outgoing bubble and adds a three-dot typing indicator. It then sends the question
 * and the recent history to the service, and replaces the indicator with the reply bubble or an
 * error note. The _busy flag blocks overlapping sends, and _intro lets the first bubble wipe the
 * welcome content placed by Intro.
 */
using Gdk;
using Gtk;
using Telronex.Core.Brain;
using System.Threading.Tasks;

namespace Telronex.Desk.Views;

/// <summary>Chat de prueba de BRAIN (cabecera + mensajes + entrada + pie). Una burbuja por mensaje. Con <c>close</c> se muestra un botón de cierre en la cabecera.</summary>
sealed class BrainChat
{
	readonly BrainService _svc = new(Services.Api, BrainUi.Http);
	readonly Box _msgs = BrainUi.VBox(7);
	readonly ScrolledWindow _scroll = ScrolledWindow.New();
	readonly Entry _input = Entry.New();
	/// <summary>
	/// Role/text pairs sent with every question; trimmed to the latest 24 after each reply and
	/// emptied by Intro.
	/// </summary>
	readonly System.Collections.Generic.List<TryLine> _hist = [];
	readonly string _err;
	/// <summary>
	/// True while a request is in flight; further Enter presses or clicks are ignored until the
	/// finally block clears it.
	/// </summary>
	bool _busy;
	/// <summary>
	/// True while the list holds only the welcome content from Intro, so the next bubble clears it
	/// first.
	/// </summary>
	bool _intro;

	public Box Widget { get; }

	public BrainChat(string live, string sub, string placeholder, Widget foot, string err, System.Action? close = null)
	{
		Widget = BrainUi.VBox(0);
		_err = err;
		Widget.AddCssClass("ory-bk-chat");

		var me = Services.Session.Me;
		// Falls back to "TELRONEX" when there is no user or the assistant name is blank.
		var bruja = string.IsNullOrWhiteSpace(me?.AiName) ? "TELRONEX" : me!.AiName!;

		// cabecera: avatar + nombre + "en vivo" + pista
		var head = BrainUi.HBox(11);
		head.AddCssClass("ory-bk-chathead");
		var av = Ui.Avatar(38);
		if (!string.IsNullOrEmpty(me?.AiAvatarUrl)) Ui.LoadAsync(BrainUi.Abs(me.AiAvatarUrl), av.SetFromPaintable);
		head.Append(av);
		var hbox = BrainUi.VBox(0); hbox.SetValign(Align.Center); hbox.SetHexpand(true);
		var nrow = BrainUi.HBox(8);
		nrow.Append(Ui.Label(bruja, "ory-bk-chatname"));
		nrow.Append(Ui.Label("● " + live, "ory-bk-live"));
		hbox.Append(nrow);
		var subl = Ui.Label(sub, "ory-bk-chatsub");
		subl.SetEllipsize(Pango.EllipsizeMode.End);
		hbox.Append(subl);
		head.Append(hbox);
		if (close is not null)
		{
			var x = BrainUi.IconBtn("\uF00D", BrainUi.T("kits.close"), regular: false);   // la equis, sólida
			x.OnClicked += (_, _) => close();
			head.Append(x);
		}
		Widget.Append(head);

		Ui.Margins(_msgs, 12, 12, 12, 12);
		_scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
		_scroll.SetVexpand(true);
		_scroll.SetChild(_msgs);
		Widget.Append(_scroll);

		// barra: entrada + aeroplano
		var bar = BrainUi.HBox(7);
		bar.AddCssClass("ory-bk-chatbar");
		_input.SetPlaceholderText(placeholder);
		_input.SetMaxLength(600);
		_input.SetHexpand(true);
		_input.AddCssClass("ory-bk-chatinput");
		// Enter and the send button both start SendAsync and discard the returned task.
		_input.OnActivate += (_, _) => SendAsync();
		bar.Append(_input);
		var send = Button.New();
		send.SetChild(Ui.Fa("\uF1D8", 13, regular: false));
		send.AddCssClass("ory-bk-send");
		send.SetTooltipText(BrainUi.T("brain.send"));
		send.OnClicked += (_, _) => SendAsync();
		bar.Append(send);
		Widget.Append(bar);

		var foothold = BrainUi.VBox(0);
		foothold.AddCssClass("ory-bk-chatfoot");
		foothold.Append(foot);
		Widget.Append(foothold);
	}

	/// <summary>Rellena la caja con el contenido de bienvenida; la primera burbuja lo sustituye.</summary>
	public void Intro(Widget intro)
	{
		BrainUi.Clear(_msgs);
		_hist.Clear();
		_msgs.Append(intro);
		_intro = true;
	}

	/// <summary>Tarjeta de aviso centrada (conversación vacía, fallos).</summary>
	public static Gtk.Widget Note(string text)
	{
		var l = Ui.Label(text, "ory-bk-note", wrap: true);
		l.SetHalign(Align.Center);
		l.SetJustify(Justification.Center);
		l.SetXalign(.5f);
		return l;
	}


	public void Focus() => _input.GrabFocus();

	void Bubble(bool owner, string text)
	{
		// The first bubble after Intro removes the welcome widget before it is appended.
		if (_intro) { BrainUi.Clear(_msgs); _intro = false; }
		var l = Label.New(text);
		l.SetWrap(true);
		l.SetWrapMode(Pango.WrapMode.WordChar);
		l.SetMaxWidthChars(34);
		l.SetXalign(0);
		l.SetSelectable(true);
		l.AddCssClass(owner ? "ory-bk-out" : "ory-bk-in");
		l.SetHalign(owner ? Align.End : Align.Start);
		_msgs.Append(l);
		End();
	}

	/// <summary>
	/// Deferred to an idle callback at priority 200 so the upper bound already counts the appended
	/// child; returning false runs it only once.
	/// </summary>
	void End() => GLib.Functions.IdleAdd(200, () =>
	{
		var adj = _scroll.GetVadjustment();
		adj.SetValue(adj.GetUpper());
		return false;
	});

	async Task SendAsync()
	{
		var q = _input.GetText().Trim();
		// Whitespace-only input trims to empty and is dropped without clearing the entry.
		if (_busy || q.Length == 0) return;
		_busy = true;
		_input.SetText("");
		Bubble(true, q);

		// indicador de escritura: tres puntos
		var typing = BrainUi.HBox(4);
		typing.AddCssClass("ory-bk-in");
		typing.SetHalign(Align.Start);
		for (var i = 0; i < 3; i++) { var r = BrainUi.HBox(); r.AddCssClass("ory-dot"); typing.Append(r); }
		_msgs.Append(typing);
		End();

		// Added before the call, so the history passed includes the current question; on an
		// ApiException it stays with no answer.
		_hist.Add(new TryLine("user", q));
		try
		{
			var answer = await _svc.TryAsync(q, _hist);
			_hist.Add(new TryLine("assistant", answer));
			// Example: after 13 exchanges the count is 26, so RemoveRange(0, 2) keeps the latest
			// 24.
			if (_hist.Count > 24) _hist.RemoveRange(0, _hist.Count - 24);
			_msgs.Remove(typing);
			Bubble(false, answer);
		}
		catch (Telronex.Core.Api.ApiException ex)
		{
			System.Console.Error.WriteLine("try: " + ex.Message);
			_msgs.Remove(typing);
			// The user sees only the constructor's err text; the exception message goes to
			// standard error.
			_msgs.Append(Note(_err));
			End();
		}
		finally
		{
			_busy = false;
			_input.GrabFocus();
		}
	}
}
