/*
 * Builds an editable form for one CRM record, or for a blank record being created, from a sheet
 * definition. The form loads its data asynchronously and then renders a header, field groups and
 * an optional side column. All widgets are built from the working JSON record `_r`. `Draw`
 * rebuilds the whole page from `_r`. `Edit` swaps one drawn row for an inline input. `PutAsync`
 * merges the change into `_r`, sending it to the server first for existing records, and then
 * redraws. Creating, deleting, AI-assisted filling and the booking side panel all reuse that same
 * state, so `_r` must be loaded before anything is drawn or edited.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Crm;
using Telronex.Core.I18n;
using Action = System.Action;

namespace Telronex.Linux.Views;

/// <summary>
/// Part B form for one CRM record, or a blank one being created, built from its sheet definition.
/// </summary>
internal sealed class ActivityBSheet
{
	private static ActivityBText Tx => ActivityBUi.Words;
	private readonly ToastOverlay _toasts;
	private readonly ActivityBData _data;
	private readonly ActivityBSheets _sheets;
	private readonly SheetDef _def;
	private readonly long _id;
	private readonly Action _back;
	private readonly System.Action<long> _created;
	private readonly System.Action<string, string> _openPage;
	private readonly Box _body;
	/// <summary>
	/// Created once in the constructor and re-parented on every redraw by AiBox, so text typed for
	/// the AI survives each Draw.
	/// </summary>
	private readonly TextView _aiText;
	private readonly Widget _aiBox;
	/// <summary>
	/// Data URL of the photo picked for AI filling, or null when none is attached; FillAsync sends
	/// it along with the text.
	/// </summary>
	private string? _aiImage;
	/// <summary>
	/// Closes the inline editor that is currently open; at most one is open at a time, and Draw
	/// resets this because the rows it refers to are rebuilt.
	/// </summary>
	private Action? _closeEditor;

	public Widget Widget { get; }
	/// <summary>
	/// An id of zero marks a record that is not yet created, so edits stay local until CreateAsync.
	/// </summary>
	private bool New => _id == 0;
	private bool ReadOnly => _def.ReadOnly(_r);
	/// <summary>
	/// Working copy of the record: replaced once by LoadAsync, then merged into by PutAsync and the
	/// booking summary button.
	/// </summary>
	private JsonObject _r = new();
	/// <summary>
	/// Maps a field key to its drawn row, the widget showing the value and the optional pen button;
	/// Row fills it during Draw and Edit reads it to swap display for input.
	/// </summary>
	private readonly Dictionary<string, (Box Row, Widget Shown, Button? Pen)> _rows = new();

	/// <summary>
	/// Starts loading without awaiting it, so Widget is an empty scroll page until LoadAsync draws
	/// into it.
	/// </summary>
	public ActivityBSheet(ToastOverlay toasts, ActivityBData data, ActivityBSheets sheets, SheetDef def,
		long id, Action back, System.Action<long> created, System.Action<string, string> openPage)
	{
		_toasts = toasts; _data = data; _sheets = sheets; _def = def; _id = id; _back = back;
		_created = created; _openPage = openPage;
		var (scroll, page) = ActivityBUi.Page();
		_body = page;
		Widget = scroll;
		(_aiBox, _aiText) = ActivityBUi.Area("", 90);
		_ = LoadAsync();
	}

	/// <summary>
	/// The lead request is started first and awaited only after the record is obtained, so the two
	/// requests overlap.
	/// </summary>
	private async Task LoadAsync()
	{
		try
		{
			// The lead picker needs the leads themselves.
			var leads = _data.LeadsAsync(false);
			// For bookings, only active services are stored on the shared sheets object, before
			// any field is drawn.
			if (_def.Kind == "bookings")
				_sheets.Services = [.. ActivityBData.Objects((await _data.ServicesAsync())["items"])
					.Where(s => ActivityBData.Bool(s, "active"))];
			// The record comes from the definition's Init for a new record, from the services list
			// matched by id for list-backed kinds, or from a single record request otherwise.
			JsonObject? row;
			if (New) row = _def.Init();
			else if (_def.FromList)
			{
				// If no listed service has this id, row stays null and the page goes back below.
				row = ActivityBData.Objects((await _data.ServicesAsync())["items"])
					.FirstOrDefault(s => ActivityBData.Long(s, "id") == _id);
			}
			else row = await _data.RecordAsync(_def.Kind, _id);

			await leads;
			if (row is null) { _back(); return; }
			_r = row;
			Draw();
			// A new record opens the editor on its first required field straight away.
			if (New && _def.Required.Count > 0) Edit(_def.Required[0]);
		}
		catch (ApiException e)
		{
			// API failures are only logged before leaving the page.
			Console.Error.WriteLine($"sheet {_def.Kind} {_id}: {e.Message}");
			_back();
		}
	}

	/// <summary>
	/// Rebuilds the entire page from _r; it runs after loading and after every successful change,
	/// which is why the editor handle and row map are cleared first.
	/// </summary>
	private void Draw()
	{
		_closeEditor = null;
		_rows.Clear();
		ActivityBUi.Empty(_body);

		var buttons = new List<Widget> { ActivityBUi.Btn(Tx.W("crm_back"), "\uF060", "ghost", _back) };
		// A status button appears only for existing, writable records whose definition returns a
		// next status; clicking it writes {"status": next}.
		if (!New && !ReadOnly)
		{
			var done = _def.Done(_r);
			if (done is not null)
			{
				var (next, label) = done.Value;
				buttons.Add(ActivityBUi.Btn(label, "\uF00C", "ok",
					() => _ = PutAsync(new JsonObject { ["status"] = next })));
			}
		}
		// New records get a create button, existing writable ones a delete button, and read-only
		// records only the back button.
		if (New)
			buttons.Add(ActivityBUi.Btn(Tx.W("act.agenda.sh_create"), "\uF067", "primary", () => _ = CreateAsync()));
		else if (!ReadOnly)
			buttons.Add(ActivityBUi.Btn(Tx.W("crm_delete"), "\uF2ED", "danger",
				() => _ = DeleteAsync(), true));
		_body.Append(ActivityBUi.Head(_def.Glyph, _def.Title(_r), _def.Sub(_r), [.. buttons]));

		var main = Box.New(Orientation.Vertical, 14);
		foreach (var g in _def.Groups) main.Append(Group(g));

		var sideCol = Box.New(Orientation.Vertical, 14);
		if (_def.Ai is not null && !ReadOnly) sideCol.Append(AiBox());
		if (!New && _def.Kind == "bookings") sideCol.Append(BookingSide());

		// With nothing in the side column, the main column is capped at 820 pixels and
		// left-aligned; otherwise it sits in a horizontal board next to a 320-pixel side column.
		if (sideCol.GetFirstChild() is null)
		{
			main.SetSizeRequest(-1, -1);
			var clamp = Clamp.New();
			clamp.SetMaximumSize(820);
			clamp.SetHalign(Align.Start);
			clamp.SetChild(main);
			_body.Append(clamp);
			return;
		}
		var board = Box.New(Orientation.Horizontal, 16);
		main.SetHexpand(true);
		board.Append(main);
		sideCol.SetSizeRequest(320, -1);
		board.Append(sideCol);
		_body.Append(board);
	}

	/// <summary>
	/// Section heading of an icon and a title; regular is passed to Ui.Fa to pick the icon style.
	/// </summary>
	private static Box H3(string glyph, string title, bool regular = false)
	{
		var box = Box.New(Orientation.Horizontal, 8);
		box.SetMarginBottom(6);
		var icon = Ui.Fa(glyph, 13, regular);
		icon.AddCssClass("ory-b-cyan");
		box.Append(icon);
		box.Append(Ui.Label(title, "ory-b-h3"));
		return box;
	}

	private Box Group(SheetGroup g)
	{
		var rows = Box.New(Orientation.Vertical, 0);
		// Headings whose glyph is one of the two listed values are drawn with regular set to true.
		rows.Append(H3(g.Glyph, g.Title, g.Glyph is "\uF017" or "\uF249"));
		foreach (var f in g.Fields) rows.Append(Row(f));
		return ActivityBUi.Card(rows);
	}

	/// <summary>
	/// One field row: a 150-pixel label (with " *" for required fields on a new record), a value
	/// widget and, when editable, a pen button.
	/// </summary>
	private Box Row(SheetField f)
	{
		var row = Box.New(Orientation.Horizontal, 12);
		row.AddCssClass("ory-b-frow");
		var label = Ui.Label(
			f.Label + (New && _def.Required.Contains(f.Key) ? " *" : ""), "ory-b-flabel");
		label.SetSizeRequest(150, -1);
		label.SetWrap(true);
		label.SetValign(Align.Center);
		row.Append(label);

		var shown = _sheets.Display(f, _r);
		Widget value;
		// A non-empty tag field is coloured by its raw value, with "1" and "0" read as confirmed
		// and cancelled. Lead values link to the lead page, and phone values link to a tel: URI.
		// Everything else is a selectable label, or "-" when empty.
		if (shown.Length > 0 && f.Tag)
			value = ActivityBUi.Tag(shown,
				ActivityBText.Tone(ActivityBSheets.Raw(f, _r) switch { "1" => "confirmed", "0" => "cancelled", var r => r }));
		else if (shown.Length > 0 && f.Type == SheetFieldType.Lead)
			value = Link(shown, () => _openPage("activity", "/activity/leads/" + ActivityBSheets.Raw(f, _r)));
		else if (shown.Length > 0 && f.Type == SheetFieldType.Msisdn)
			value = Link(shown, () => Gtk.Functions.ShowUri(Widget.GetRoot() as Gtk.Window, "tel:" + new string([.. shown.Where(c => char.IsDigit(c) || c == '+')]), 0));
		else
		{
			var v = Ui.Label(shown.Length > 0 ? shown : "-", shown.Length > 0 ? "ory-b-fvalue" : "ory-b-fempty", true);
			v.SetSelectable(true);
			value = v;
		}
		value.SetHexpand(true);
		value.SetValign(Align.Center);
		row.Append(value);

		Button? pen = null;
		// Radio fields never get a pen, and NewOnly fields only get one while the record is new.
		if (!ReadOnly && f.Type != SheetFieldType.Radio && (!f.NewOnly || New))
		{
			pen = ActivityBUi.IconBtn("\uF303", Tx.W("act.agenda.sx_edit") + ": " + f.Label, () => Edit(f.Key), false, false);
			pen.AddCssClass("pen");
			row.Append(pen);
		}
		// Keyed by field key, so a second field with the same key replaces the first entry.
		_rows[f.Key] = (row, value, pen);
		return row;
	}

	private static Button Link(string text, Action click)
	{
		var b = Button.NewWithLabel(text);
		b.AddCssClass("ory-b-link");
		b.SetHalign(Align.Start);
		b.OnClicked += (_, _) => click();
		return b;
	}

	/// <summary>Edits one field in place inside its row.</summary>
	private void Edit(string key)
	{
		// Any editor already open is closed first, keeping a single editor on the page.
		_closeEditor?.Invoke();
		var f = _def.Field(key);
		// Unknown keys, or fields not drawn in this pass, are ignored.
		if (f is null || !_rows.TryGetValue(key, out var cell)) return;
		var (row, shown, pen) = cell;
		var raw = ActivityBSheets.Raw(f, _r);

		Widget input;
		Widget? focus = null;
		Func<JsonNode?> read;
		DropDown? combo = null;
		ActivityBUi.DateField? dfield = null;
		// Each branch builds the input widget, a read function turning its current state into the
		// JSON value to save, and the widget to focus.
		switch (f.Type)
		{
			case SheetFieldType.Select:
			case SheetFieldType.Lead:
			{
				// Lead fields take their choices from the loaded leads via LeadChoices; select
				// fields use the definition's options, or none.
				var opts = f.Type == SheetFieldType.Lead
					? _data.LeadChoices(raw)
					: f.Options?.Invoke() ?? [];
				combo = ActivityBUi.Combo(opts, raw, null, f.Label);
				combo.SetHexpand(true);
				read = () => ActivityBSheets.Value(f, ActivityBUi.ComboKey(combo, opts));
				input = combo;
				focus = combo;
				break;
			}
			case SheetFieldType.Textarea:
			{
				var (scroll, view) = ActivityBUi.Area(raw, 96);
				read = () => ActivityBSheets.Value(f, ActivityBUi.AreaText(view));
				input = scroll;
				focus = view;
				break;
			}
			case SheetFieldType.Date or SheetFieldType.Datetime or SheetFieldType.DateIso:
			{
				// The time entry is always created but only shown for Datetime fields; Date fields
				// seed the picker with Day(raw), the others with Local(raw).
				var date = new ActivityBUi.DateField(f.Type == SheetFieldType.Date ? ActivityBText.Day(raw) : ActivityBText.Local(raw));
				var tm = Entry.New();
				tm.SetText(ActivityBText.HmFromIso(raw));
				tm.SetPlaceholderText("hh:mm");
				tm.SetMaxLength(5);
				tm.SetWidthChars(6);
				if (f.Type == SheetFieldType.Datetime)
				{
					var pair = Box.New(Orientation.Horizontal, 6);
					pair.Append(date.Root);
					pair.Append(tm);
					input = pair;
				}
				else input = date.Root;
				dfield = date;
				// Date yields Ymd text or an empty string, DateIso yields noon on the chosen day
				// or null, and Datetime uses the typed time unless ParseHm returns null for it, in
				// which case the field's DefaultTime is used.
				read = () =>
				{
					var when = date.Value;
					return f.Type switch
					{
						SheetFieldType.Date => System.Text.Json.Nodes.JsonValue.Create(
							when is { } day ? ActivityBText.Ymd(day) : ""),
						SheetFieldType.DateIso => when is null ? null
							: System.Text.Json.Nodes.JsonValue.Create(ActivityBText.Iso(when, "12:00")),
						_ => when is null ? null
							: System.Text.Json.Nodes.JsonValue.Create(ActivityBText.Iso(when,
								ActivityBText.ParseHm(tm.GetText()) == null ? f.DefaultTime : tm.GetText())),
					};
				};
				focus = date.Entry;
				break;
			}
			// The items editor has no single focus target and serialises all its rows through
			// ItemsJson.
			case SheetFieldType.ItemsEditor:
			{
				var editor = new ItemsEditor(ActivityBData.Objects(_r["items"]));
				input = editor.Root;
				read = () => ActivityBSheets.ItemsJson(editor.Read());
				break;
			}
			default:
			{
				var text = Entry.New();
				text.SetText(raw);
				if (f.Type == SheetFieldType.Time) text.SetPlaceholderText("hh:mm");
				if (f.Type == SheetFieldType.Number) text.SetInputPurpose(InputPurpose.Number);
				read = () => ActivityBSheets.Value(f, text.GetText());
				input = text;
				focus = text;
				break;
			}
		}
		input.SetHexpand(true);
		var boxRow = Box.New(Orientation.Horizontal, 6);
		boxRow.SetHexpand(true);
		boxRow.Append(input);
		var ok = Button.New();
		ok.SetChild(Ui.Fa("\uF00C", 12));
		ok.AddCssClass("ory-b-ok");
		ok.SetTooltipText(Tx.W("crm_save"));
		ok.SetValign(Align.Start);
		var cancel = Button.New();
		cancel.SetChild(Ui.Fa("\uF00D", 12));
		cancel.AddCssClass("ory-b-no");
		cancel.SetTooltipText(Tx.W("crm_cancel"));
		cancel.SetValign(Align.Start);
		boxRow.Append(ok);
		boxRow.Append(cancel);
		// The value and pen are hidden while the editor row occupies their place, and Close
		// restores them.
		shown.SetVisible(false);
		pen?.SetVisible(false);
		row.Append(boxRow);

		// Serialised snapshot of the starting value, with null written as "null", so Commit can
		// tell whether anything changed.
		var before = read()?.ToJsonString() ?? "null";
		void Close()
		{
			row.Remove(boxRow);
			shown.SetVisible(true);
			pen?.SetVisible(true);
			_closeEditor = null;
		}
		async Task Commit()
		{
			var v = read();
			// An unchanged value just closes the editor, with no request and no redraw.
			if ((v?.ToJsonString() ?? "null") == before) { Close(); return; }
			// The save button stays disabled on success because PutAsync redraws and replaces this
			// row; it is re-enabled only when the write fails.
			ok.SetSensitive(false);
			if (!await PutAsync(new JsonObject { [f.Key] = v })) ok.SetSensitive(true);
		}
		_closeEditor = Close;
		ok.OnClicked += async (_, _) => await Commit();
		cancel.OnClicked += (_, _) => Close();
		var keys = EventControllerKey.New();
		// The first keyval closes the editor. The other two commit, except in textarea and items
		// editors, where returning false leaves them to the widget.
		keys.OnKeyPressed += (_, e) =>
		{
			if (e.Keyval == 0xff1b) { Close(); return true; }
			if ((e.Keyval == 0xff0d || e.Keyval == 0xff8d)
				&& f.Type is not (SheetFieldType.Textarea or SheetFieldType.ItemsEditor)) { _ = Commit(); return true; }
			return false;
		};
		boxRow.AddController(keys);
		// Selecting in a combo and picking a plain date commit immediately; Datetime waits for the
		// save button, since the time entry also counts.
		if (combo is not null) combo.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") _ = Commit(); };
		if (dfield is not null && f.Type != SheetFieldType.Datetime) dfield.Picked += () => _ = Commit();
		focus?.GrabFocus();
	}

	/// <summary>Writes one change; a new record keeps it locally until it is created.</summary>
	private async Task<bool> PutAsync(JsonObject body)
	{
		// A new record only merges the change locally and redraws; nothing is sent until
		// CreateAsync.
		if (New)
		{
			foreach (var (k, v) in body) _r[k] = v?.DeepClone();
			Draw();
			return true;
		}
		try
		{
			// The server's response is merged after the sent body, so on a key both contain, the
			// server's value is kept.
			var fresh = await _data.UpdateAsync(_def.Kind, _id, body);
			foreach (var (k, v) in body) _r[k] = v?.DeepClone();
			foreach (var (k, v) in fresh) _r[k] = v?.DeepClone();
			Draw();
			ActivityBUi.Saved(_toasts);
			return true;
		}
		catch (ApiException e) { ActivityBUi.Failed(_toasts, e); return false; }
	}

	private async Task CreateAsync()
	{
		// Creation is refused while required fields are empty; the toast lists their labels and
		// the editor opens on the first one.
		var missing = ActivityBSheets.Missing(_def, _r);
		if (missing.Count > 0)
		{
			ActivityBUi.Note(_toasts, Tx.W("act.agenda.sh_need")
				.Replace("{f}", string.Join(", ", missing.Select(m => m.Label))));
			Edit(missing[0].Key);
			return;
		}
		try
		{
			var created = await _data.CreateAsync(_def.Kind, ActivityBSheets.CreateBody(_r));
			ActivityBUi.Saved(_toasts);
			// The caller receives the new id, or 0 when the response carries none.
			_created(ActivityBData.Long(created, "id") ?? 0);
		}
		catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
	}

	private async Task DeleteAsync()
	{
		// Nothing happens unless the confirmation dialog is accepted; on success the page goes
		// back.
		if (!await ActivityBUi.ConfirmAsync(Widget, Tx.W("crm_confirm_delete"), Tx.W("crm_delete"))) return;
		try
		{
			await _data.DeleteAsync(_def.Kind, _id);
			ActivityBUi.Saved(_toasts);
			_back();
		}
		catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
	}

	/// <summary>
	/// AI card with a hint, the shared text area, and buttons for dictation, a photo, filling and
	/// the fixed cost.
	/// </summary>
	private Box AiBox()
	{
		var box = Box.New(Orientation.Vertical, 8);
		var head = Box.New(Orientation.Horizontal, 8);
		head.Append(Ui.Avatar(26));
		head.Append(Ui.Label(Tx.W("crm_ai_title"), "ory-b-h3"));
		box.Append(head);
		box.Append(Ui.Label(Strings.Get(Tx.Lang, "aix.crm.hint"), "ory-b-muted", true));
		(_aiBox.GetParent() as Box)?.Remove(_aiBox);
		box.Append(_aiBox);
		var row = Wrap.New();
		row.SetChildSpacing(8);
		row.SetLineSpacing(8);
		row.SetAlign(0);

		var dictate = ActivityBUi.Btn(Strings.Get(Tx.Lang, "aix.crm.record"), "\uF130", "ghost", () => { });
		// Transcribed dictation is appended to any existing text with a separating space, and
		// errors are shown as toasts.
		_ = new DictateButton(dictate,
			Strings.Get(Tx.Lang, "aix.crm.record"), Strings.Get(Tx.Lang, "aix.crm.stop"),
			Strings.Get(Tx.Lang, "aix.crm.tr"), Strings.Get(Tx.Lang, "aix.fld.micerr"),
			Strings.Get(Tx.Lang, "aix.fld.trerr"),
			wav => Telronex.Core.Voice.Dictation.TranscribeAsync(Services.Api, wav),
			text =>
			{
				var now = ActivityBUi.AreaText(_aiText);
				_aiText.GetBuffer().SetText(now.Length > 0 ? now + " " + text : text, -1);
			},
			msg => ActivityBUi.Note(_toasts, msg));
		row.Append(dictate);

		// A photo alone is enough to fill from, which is why fill is allowed without text.
		var preview = Box.New(Orientation.Horizontal, 6);
		var photo = ActivityBUi.Btn(Tx.W("crm_ai_photo"), "\uF030", "ghost", () => _ = PickPhotoAsync(preview));
		photo.SetTooltipText(Tx.W("crm_ai_photo_hint"));
		row.Append(photo);
		row.Append(preview);

		Button? go = null;
		// go is declared before assignment so the click handler can disable and re-enable the same
		// button.
		go = ActivityBUi.Btn(Tx.W("crm_ai_fill"), "\uF0D0", "primary", () => _ = FillAsync(go!));
		row.Append(go);
		var cost = Box.New(Orientation.Horizontal, 4);
		var bolt = Ui.Fa("\uF0E7", 11);
		bolt.AddCssClass("ory-b-accent");
		cost.Append(bolt);
		cost.Append(Ui.Label("1", "ory-b-muted"));
		cost.SetTooltipText(Tx.W("crm_ai_cost"));
		cost.SetValign(Align.Center);
		row.Append(cost);
		box.Append(row);
		return ActivityBUi.Card(box);
	}

	/// <summary>
	/// Opens an image-only file dialog; a missing path or a file Attachments does not report as an
	/// image leaves the current photo unchanged.
	/// </summary>
	private async Task PickPhotoAsync(Box preview)
	{
		var dialog = FileDialog.New();
		var filter = FileFilter.New();
		filter.AddMimeType("image/*");
		var filters = Gio.ListStore.New(FileFilter.GetGType());
		filters.Append(filter);
		dialog.SetFilters(filters);
		try
		{
			var file = await dialog.OpenAsync(Widget.GetRoot() as Gtk.Window);
			var path = file?.GetPath();
			if (path is null || await Attachments.ReadAsync(path) is not { IsImage: true } pic) return;
			// The preview is replaced by a 48×34 thumbnail with a button that clears both the
			// thumbnail and _aiImage.
			_aiImage = pic.DataUrl;
			ActivityBUi.Empty(preview);
			var thumb = Picture.NewForFilename(path);
			thumb.SetSizeRequest(48, 34);
			thumb.SetContentFit(ContentFit.Cover);
			preview.Append(thumb);
			preview.Append(ActivityBUi.IconBtn("\uF00D", Tx.W("crm_cancel"), () =>
			{
				_aiImage = null;
				ActivityBUi.Empty(preview);
			}, false, false));
		}
		catch (GLib.GException) { /* the picker was cancelled */ }
	}

	/// <summary>
	/// Sends the trimmed text, the record's current values and the photo to the AI. Accept turns
	/// the reply into a body, which is written through PutAsync, so a new record is filled locally.
	/// The toast reports the count, even when it is zero.
	/// </summary>
	private async Task FillAsync(Button go)
	{
		var text = ActivityBUi.AreaText(_aiText).Trim();
		// Filling needs text or a picture.
		if (text.Length == 0 && _aiImage is null) return;
		// The button is disabled for the duration and re-enabled in finally, whatever the outcome.
		go.SetSensitive(false);
		try
		{
			var r = await _data.AiFillAsync(_def.Ai!,
				text, ActivityBSheets.Current(_def, _r), _aiImage);
			var body = ActivityBSheets.Accept(_def, r);
			if (body.Count > 0) await PutAsync(body);
			ActivityBUi.Note(_toasts, Tx.W("crm_ai_filled").Replace("{n}",
				body.Count.ToString(CultureInfo.InvariantCulture)));
		}
		catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
		finally { go.SetSensitive(true); }
	}

	/// <summary>
	/// Booking side panel: one card with the conversation the booking came from, and one with a
	/// one-line summary and an AI summary button.
	/// </summary>
	private Box BookingSide()
	{
		string Str(string key) => ActivityBData.Str(_r, key);
		Box box = Box.New(Orientation.Vertical, 14);

		var origin = Box.New(Orientation.Vertical, 8);
		origin.Append(H3("\uF086", Tx.W("crm_bk_origin"), true));
		if (ActivityBData.Bool(_r, "has_conversation"))
		{
			var key = Str("conversation_key");
			var open = ActivityBUi.Btn(Tx.W("crm_open_conversation"), "\uF086", "ghost",
				() => _openPage("activity", "/activity/conversations/" + key), true);
			open.SetHalign(Align.Start);
			origin.Append(open);
			foreach (var m in ActivityBData.Objects(_r["origin_excerpt"]))
			{
				var role = ActivityBData.Str(m, "role");
				// Client and owner messages get fixed labels; other roles use the session's AI
				// name when it is non-empty.
				var who = role == "client" ? Tx.W("crm_bk_client")
					: role == "owner" ? Tx.W("act.agenda.bk_you")
						: Services.Session.Me?.AiName is { Length: > 0 } ai ? ai : Tx.W("");
				var l = Label.New("");
				// Both parts are markup-escaped so characters in names or messages are not parsed
				// as Pango markup.
				l.SetMarkup("<b>" + GLib.Functions.MarkupEscapeText(who, -1) + ":</b> "
					+ GLib.Functions.MarkupEscapeText(ActivityBData.Str(m, "text"), -1));
				l.SetWrap(true);
				l.SetXalign(0f);
				l.AddCssClass("ory-b-cell");
				origin.Append(l);
			}
		}
		else origin.Append(Ui.Label(Tx.W("crm_bk_no_conv"), "ory-b-muted", true));
		box.Append(ActivityBUi.Card(origin));

		var summary = Box.New(Orientation.Vertical, 8);
		summary.Append(H3("\uF0D0", Tx.W("crm_bk_summary")));
		// Uses the day from date, falling back to data_str, then appends the time and the duration
		// in parentheses when present; empty parts are dropped by the Where below.
		var when = ActivityBText.DmyFromYmd(Str("date"));
		var stamp = (when is { Length: > 0 } ? when : Str("data_str"))
			+ (Str("time").Length > 0 ? " " + Str("time") : "")
			+ (Str("duration").Length > 0 ? " (" + Str("duration") + ")" : "");
		summary.Append(Ui.Label(string.Join(" · ", new[]
		{
			Str("service"), stamp, Str("client_name"),
			Tx.Channel(Str("channel")),
			ActivityBText.Label(Tx.BookingStatus, Str("status"))
		}.Where(x => x.Trim().Length > 0)), "ory-b-muted", true));
		var aiSummary = Ui.Label(Str("ai_summary"), "ory-b-cell", true);
		aiSummary.SetVisible(Str("ai_summary").Length > 0);
		summary.Append(aiSummary);
		Button? go = null;
		go = ActivityBUi.Btn(Tx.W("") + "  ⚡1", "\uF0D0", "ghost", async () =>
		{
			go!.SetSensitive(false);
			try
			{
				// The returned summary is also stored in _r, so it stays visible after the next
				// redraw.
				var r = await _data.BookingSummaryAsync(_id);
				_r["ai_summary"] = r;
				aiSummary.SetText(r);
				aiSummary.SetVisible(true);
				ActivityBUi.Saved(_toasts);
			}
			catch (ApiException e) { ActivityBUi.Failed(_toasts, e); }
			finally { go.SetSensitive(true); }
		});
		go.SetHalign(Align.Start);
		summary.Append(go);
		box.Append(ActivityBUi.Card(summary));
		return box;
	}

	/// <summary>
	/// Editable list of name, quantity and price entries; _items tracks the rows in display order
	/// and removal drops a row from both the box and the list.
	/// </summary>
	private sealed class ItemsEditor
	{
		public Box Root { get; } = Box.New(Orientation.Vertical, 8);
		private readonly Box _rows = Box.New(Orientation.Vertical, 6);
		private readonly List<(Box Row, Entry Name, Entry Qty, Entry Price)> _items = [];

		public ItemsEditor(List<JsonObject> items)
		{
			var head = Box.New(Orientation.Horizontal, 6);
			var name = Ui.Label(Tx.W("crm_item_name"), "ory-b-muted2");
			name.SetHexpand(true);
			head.Append(name);
			var qtyHead = Ui.Label(Tx.W("crm_item_qty"), "ory-b-muted2");
			qtyHead.SetSizeRequest(80, -1);
			head.Append(qtyHead);
			var priceHead = Ui.Label(Tx.W("crm_item_price"), "ory-b-muted2");
			priceHead.SetSizeRequest(148, -1);
			head.Append(priceHead);
			Root.Append(head);
			Root.Append(_rows);
			// An empty list starts with one blank row of quantity 1.
			if (items.Count == 0) Add("", 1, null);
			foreach (var it in items)
				Add(ActivityBData.Str(it, "name"),
					ActivityBData.Num(it, "qty") ?? 1, ActivityBData.Num(it, "unit_price"));

			var more = ActivityBUi.Btn(Tx.W("crm_item_add"), "\uF067", "ghost", () => Add("", 1, null));
			more.SetHalign(Align.Start);
			Root.Append(more);
		}

		private void Add(string name, double qty, double? price)
		{
			var row = Box.New(Orientation.Horizontal, 6);
			var n = Entry.New();
			n.SetText(name);
			n.SetPlaceholderText(Tx.W("crm_item_name"));
			n.SetHexpand(true);
			var q = Entry.New();
			// Formatted with at most two decimals: 2.5 shows "2.5", 3 shows "3", 1.234 shows
			// "1.23".
			q.SetText(qty.ToString("0.##", CultureInfo.InvariantCulture));
			q.SetWidthChars(6);
			var p = Entry.New();
			p.SetText(price is { } pr ? pr.ToString("0.##", CultureInfo.InvariantCulture) : "");
			p.SetWidthChars(9);
			row.Append(n);
			row.Append(q);
			row.Append(p);
			var entry = (row, n, q, p);
			row.Append(ActivityBUi.IconBtn("\uF00D", "×", () => { _rows.Remove(row); _items.Remove(entry); }, false, false));
			_items.Add(entry);
			_rows.Append(row);
		}

		/// <summary>
		/// Rows are returned in order even with an empty name; an unparsable quantity reads as 1
		/// and an unparsable price as 0.
		/// </summary>
		public List<(string Name, double Qty, double Price)> Read() => _items
			.Select(i => (i.Name.GetText(), Num(i.Qty.GetText(), 1), Num(i.Price.GetText(), 0))).ToList();

		/// <summary>
		/// Commas become dots before parsing, so "12,50" gives 12.5, while "1.234,5" becomes
		/// "1.234.5", fails and returns the fallback.
		/// </summary>
		private static double Num(string s, double fallback) =>
			double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
	}
}
