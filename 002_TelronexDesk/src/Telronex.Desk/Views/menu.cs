using System;
using System.Linq;
using System.Threading.Tasks;

namespace Telronex.Desk.Views
{

	/// <summary>
	/// Lets the user choose the global keys for the quick bar and for the window.
	/// </summary>
	static class ShortcutsDialog
	{
		static bool _open;

		static Telronex.Core.I18n.Lang L => TelronexApp.Lang;

		static string T(string key)
		{
			return Telronex.Core.I18n.Strings.Get(L, key);
		}

		/// <summary>
		/// The combination as the user is shown it. An empty string is "none", shown as such rather
		/// than as a key press nobody makes.
		/// </summary>
		internal static string Label(string key)
		{
			if (key.Length == 0)
				return T("qb.k_off");
			return Telronex.Core.Session.Shortcuts.Label(key, T("qb.k_space"));
		}

		/// <summary>
		/// Asked on the first start, until the user confirms a choice.
		/// </summary>
		public static async Task FirstStartAsync(Gtk.Widget parent)
		{
			if (Services.Prefs.QuickBarAsked || _open)
				return;
			await ShowAsync(parent, true);
		}

		/// <summary>
		/// <paramref name="first"/> asks the question first; otherwise both fields are shown at once.
		/// </summary>
		public static async Task ShowAsync(Gtk.Widget parent, bool first)
		{
			if (_open)
				return;
			_open = true;
			try
			{
				var prefs = Services.Prefs;
				var choosing = !first;
				var confirmed = false;
				var box = Gtk.Box.New(Gtk.Orientation.Vertical, 14);
				Ui.Margins(box, 8, 24, 20, 24);

				var intro = Ui.Label("", "ory-bot-text", true);
				intro.SetMaxWidthChars(56);
				var busy = Ui.Label("", "ory-ds-busy", true);
				busy.SetMaxWidthChars(56);
				busy.SetVisible(false);

				// Two fields: which key launches the bar, and which brings up the window.
				var barBox = Choices(Telronex.Core.Session.Shortcuts.QuickBarChoices, prefs.QuickBar);
				barBox.SetTooltipText(T("qb.k_bar"));
				var winBox = Choices(Telronex.Core.Session.Shortcuts.WindowChoices, prefs.Shortcut);
				winBox.SetTooltipText(T("qb.k_window"));

				var barRow = Labeled(T("qb.k_bar"), barBox);
				var winRow = Labeled(T("qb.k_window"), winBox);

				box.Append(intro);
				box.Append(busy);
				box.Append(barRow);
				box.Append(winRow);

				var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 10);
				row.SetHalign(Gtk.Align.End);
				row.SetMarginTop(6);
				var later = Gtk.Button.NewWithLabel(first ? T("qb.k_later") : T("dp.close"));
				var other = Gtk.Button.NewWithLabel(T("qb.k_other"));
				var confirm = Gtk.Button.NewWithLabel(T("qb.k_confirm"));
				confirm.AddCssClass("suggested-action");
				row.Append(later); row.Append(other); row.Append(confirm);
				box.Append(row);

				var dialog = Adw.Dialog.New();
				dialog.SetTitle(T("qb.k_title"));
				dialog.SetContentWidth(520);
				var tv = Adw.ToolbarView.New();
				tv.AddTopBar(Adw.HeaderBar.New());
				tv.SetContent(box);
				dialog.SetChild(tv);
				dialog.SetDefaultWidget(confirm);

				void refresh(bool taken)
				{
					intro.SetText(T("qb.k_bodyLinux").Replace("{k}", Label(barBox.GetSelected() >= 0
						? Telronex.Core.Session.Shortcuts.QuickBarChoices[barBox.GetSelected()] : "")));
					barRow.SetVisible(choosing);
					winRow.SetVisible(choosing);
					other.SetVisible(!choosing);
					busy.SetText(T("qb.k_busyLinux").Replace("{k}", Label(barBox.GetSelected() >= 0
						? Telronex.Core.Session.Shortcuts.QuickBarChoices[barBox.GetSelected()] : "")));
					busy.SetVisible(taken);
					confirm.SetLabel(taken ? T("qb.k_retry") : T("qb.k_confirm"));
				}
				refresh(false);
				barBox.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") refresh(false); };
				other.OnClicked += (_, _) => { choosing = true; refresh(false); };
				later.OnClicked += (_, _) => dialog.Close();

				// Both keys are applied together; if that fails, nothing is saved and the user is
				// offered to try again.
				confirm.OnClicked += async (_, _) =>
				{
					var bar = Telronex.Core.Session.Shortcuts.QuickBarChoices[barBox.GetSelected()];
					var win = Telronex.Core.Session.Shortcuts.WindowChoices[winBox.GetSelected()];
					confirm.SetSensitive(false);
					var r = await TelronexApp.ApplyShortcutsAsync(bar, win);
					confirm.SetSensitive(true);
					if (!r.Item1)
					{
						refresh(true);
						return;
					}
					prefs.QuickBar = bar;
					prefs.Shortcut = win;
					prefs.QuickBarAsked = true;
					prefs.Save();
					confirmed = true;
					dialog.Close();
				};

				var closed = new TaskCompletionSource();
				dialog.OnClosed += (_, _) => closed.TrySetResult();
				dialog.Present(parent);

				// Shown first and checked after, so the dialog never waits on the check before it
				// is on screen.
				var (ok, _) = await TelronexApp.ApplyShortcutsAsync(prefs.QuickBar, prefs.Shortcut);
				if (!closed.Task.IsCompleted)
					refresh(!ok);
				await closed.Task;

				// Closing without confirming restores whatever was already saved rather than
				// switching it off.
				if (!confirmed)
					await TelronexApp.ApplyShortcutsAsync(prefs.QuickBar, prefs.Shortcut);
			}
			finally
			{
				_open = false;
			}
		}

		internal static Gtk.DropDown Choices(string[] keys, string current)
		{
			var dd = Gtk.DropDown.NewFromStrings(keys.Select(Label).ToArray());
			var at = Array.FindIndex(keys, k => Telronex.Core.Session.Shortcuts.Same(k, current) || (k.Length == 0 && current.Length == 0));
			dd.SetSelected((uint)Math.Max(0, at));
			return dd;
		}

		static Gtk.Box Labeled(string label, Gtk.Widget field)
		{
			var box = Gtk.Box.New(Gtk.Orientation.Vertical, 6);
			box.Append(Ui.Label(label, "ory-ds-hint", false));
			field.SetHalign(Gtk.Align.Start);
			field.SetSizeRequest(260, -1);
			box.Append(field);
			return box;
		}
	}
}
