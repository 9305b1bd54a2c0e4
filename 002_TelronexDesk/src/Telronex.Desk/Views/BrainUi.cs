using Gdk;
using Gio;
using GLib;
using Gtk;
using Telronex.Core.I18n;
using System.Linq;
using System.Threading.Tasks;

namespace Telronex.Desk.Views;

/// <summary>Piezas de UI de BRAIN. Las clases CSS son `.ory-bk-*`.</summary>
static class BrainUi
{
	/// <summary>
	/// Read on every call rather than cached, so T follows the active language as soon as it
	/// changes.
	/// </summary>
	static Lang L => TelronexApp.Lang;

	/// <summary>Cadena de <see cref="Strings"/> en el idioma activo.</summary>
	public static string T(string key) => Strings.Get(L, key);

	public static Box VBox(int spacing = 0) => Box.New(Orientation.Vertical, spacing);
	public static Box HBox(int spacing = 0) => Box.New(Orientation.Horizontal, spacing);

	// ---------- texto ----------

	/// <summary>Cabecera de página (icono · título · subtítulo).</summary>
	public static Box PageHead(string glyph, string title, string sub)
	{
		var b = BrainUi.VBox(4);
		var row = BrainUi.HBox(10);
		if (glyph.Length > 0) { var g = Ui.Fa(glyph, 20); g.AddCssClass("ory-bk-h1"); row.Append(g); }
		row.Append(Ui.Label(title, "ory-bk-h1"));
		b.Append(row);
		if (sub.Length > 0) b.Append(Ui.Label(sub, "ory-bk-sub", wrap: true));
		return b;
	}

	/// <summary>Título de subsección (icono + texto en mayúsculas).</summary>
	public static Widget SectionTitle(string glyph, string text)
	{
		var b = BrainUi.HBox(9); b.AddCssClass("ory-bk-sectitle");
		b.Append(Ui.Fa(glyph, 13));
		b.Append(Gtk.Label.New(text.ToUpperInvariant()));
		return b;
	}

	/// <summary>Tarjeta de panel (estilo `.ory-bk-card`).</summary>
	public static Box Card(Widget child)
	{
		var c = BrainUi.VBox(0); c.AddCssClass("ory-bk-card");
		c.Append(child);
		return c;
	}

	/// <summary>Etiqueta de campo (por encima del campo).</summary>
	public static Label Label(string text)
	{
		var l = Ui.Label(text, "ory-bk-label", wrap: true);
		l.SetMarginTop(10); l.SetMarginBottom(5);
		return l;
	}

	public static Label Hint(string text) => Ui.Label(text, "ory-bk-hint", wrap: true);

	public static Label Muted(string text)
	{
		var l = Ui.Label(text, "ory-bk-muted", wrap: true);
		l.SetMarginTop(4); l.SetMarginBottom(4);
		return l;
	}

	// ---------- campos ----------

	/// <summary>Campo de texto (`.ory-bk-field`).</summary>
	public static Entry Field(string value, string placeholder = "", int max = 0)
	{
		var e = Entry.New();
		// A null value becomes an empty field.
		e.SetText(value ?? "");
		e.SetPlaceholderText(placeholder);
		// A max of 0 (the default) sets no length limit.
		if (max > 0) e.SetMaxLength(max);
		e.AddCssClass("ory-bk-field");
		e.SetHexpand(true);
		return e;
	}

	/// <summary>Área de texto con scroll (`.ory-bk-areabox`). Devuelve el widget y el TextView interno. Word-wrap en palabra o carácter, para que las URLs largas no desborden el formulario.</summary>
	public static (Widget Box, TextView View) Area(string value, int height)
	{
		var tv = TextView.New();
		tv.SetWrapMode(WrapMode.WordChar);
		tv.AddCssClass("ory-bk-area");
		// A length of -1 makes GTK take the whole string. A null value gives an empty buffer.
		tv.GetBuffer().SetText(value ?? "", -1);
		var scroll = ScrolledWindow.New();
		scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);   // ancho acotado: nunca barra horizontal
		// -1 keeps the natural width. Only the height is fixed, and taller text scrolls
		// vertically.
		scroll.SetSizeRequest(-1, height);
		scroll.SetChild(tv);
		scroll.AddCssClass("ory-bk-areabox");
		return ((Widget)scroll, tv);
	}

	/// <summary>El texto de un <see cref="TextView"/>.</summary>
	public static string TextOf(TextView tv)
	{
		var buf = tv.GetBuffer();
		buf.GetBounds(out var a, out var b);
		// Passing false leaves out text hidden by invisible tags, so only what the user sees is
		// returned.
		return buf.GetText(a, b, false);
	}

	public static void SetText(TextView tv, string text) => tv.GetBuffer().SetText(text, -1);

	// ---------- botones ----------

	/// <summary>Botón de texto con icono (`.ory-bk-btn`). <paramref name="regular"/> usa la variante regular de la fuente de iconos.</summary>
	public static Button Btn(string glyph, string text, bool regular = false, bool danger = false)
	{
		var inner = HBox(7);
		// An empty glyph or an empty text leaves that part out. With empty text there is no
		// tooltip either, which is why IconBtn sets its own.
		if (glyph.Length > 0) { var g = Ui.Fa(glyph, size: 12, regular: regular); g.AddCssClass("ory-bk-btnicon"); inner.Append(g); }
		if (text.Length > 0) inner.Append(Gtk.Label.New(text));
		var b = Button.New();
		b.SetChild(inner);
		b.AddCssClass("ory-bk-btn");
		if (danger) b.AddCssClass("danger");
		if (text.Length > 0) b.SetTooltipText(text);
		// Start alignment keeps the button at its content width instead of stretching across the
		// form.
		b.SetHalign(Align.Start);
		return b;
	}

	/// <summary>Botón de solo icono, centrado, con tooltip.</summary>
	public static Button IconBtn(string glyph, string name, bool danger = false, bool regular = true, bool round = false)
	{
		// Unlike Btn, icon buttons default to the regular icon variant.
		var b = Btn(glyph, "", regular, danger);
		if (round) b.AddCssClass("circular");
		b.SetTooltipText(name);
		b.SetHalign(Align.Center);
		b.SetValign(Align.Center);
		return b;
	}

	/// <summary>Botón primario de guardado con icono (`.ory-bk-save`, ancho completo).</summary>
	public static Button SaveBtn(string glyph, string text)
	{
		var inner = HBox(8);
		// Centring the inner box keeps the icon and label together in the middle of the full-width
		// button.
		inner.SetHalign(Align.Center);
		inner.Append(Ui.Fa(glyph, 13, regular: true));
		inner.Append(Gtk.Label.New(text));
		var b = Button.New();
		b.SetChild(inner);
		b.AddCssClass("ory-bk-save");
		b.SetHexpand(true);
		return b;
	}

	// ---------- composición ----------

	/// <summary>Fila de elemento con acciones a la derecha (`.ory-bk-item`).</summary>
	public static Box Item(Widget content, params Widget[] actions)
	{
		var row = HBox(10); row.AddCssClass("ory-bk-item");
		content.SetHexpand(true);
		row.Append(content);
		foreach (var a in actions) row.Append(a);
		return row;
	}

	/// <summary>Envoltorio de formulario (`.ory-bk-form`).</summary>
	public static Box FormBox(Widget child)
	{
		var b = BrainUi.VBox(0); b.AddCssClass("ory-bk-form");
		b.Append(child);
		return b;
	}

	public static void Clear(Box box)
	{
		while (box.GetFirstChild() is Widget w) box.Remove(w);
	}

	// ---------- diálogos nativos ----------

	/// <summary>Confirmación (Adw.AlertDialog). <paramref name="anchor"/> es cualquier widget de la ventana.</summary>
	public static Task<bool> ConfirmAsync(Widget anchor, string question, string yes)
	{
		var done = new TaskCompletionSource<bool>();
		var d = Adw.AlertDialog.New(null, question);
		d.AddResponse("no", T("brain.btn_cancel"));
		d.AddResponse("yes", yes);
		d.SetResponseAppearance("yes", Adw.ResponseAppearance.Destructive);
		// Closing the dialog counts as "no", and "no" is also the default, so a destructive answer
		// needs an explicit click.
		d.SetCloseResponse("no");
		d.SetDefaultResponse("no");
		// TrySetResult keeps a second response from throwing on an already completed task.
		d.OnResponse += (_, e) => done.TrySetResult(e.Response == "yes");
		d.Present(anchor);
		return done.Task;
	}

	/// <summary>Selector de archivo (Gtk.FileDialog). Devuelve las rutas elegidas (vacío si cancela). <paramref name="types"/> sin puntos (<c>"mp3"</c>).</summary>
	public static async Task<System.Collections.Generic.List<string>> PickAsync(Widget anchor, string name, System.Collections.Generic.IEnumerable<string> types, bool multiple = false)
	{
		var dlg = FileDialog.New();
		var filter = FileFilter.New();
		filter.SetName(name);
		// Leading dots are trimmed, so ".mp3" and "mp3" both give the suffix "mp3".
		foreach (var t in types) filter.AddSuffix(t.TrimStart('.'));
		var all = Gio.ListStore.New(FileFilter.GetGType());
		all.Append(filter);
		dlg.SetFilters(all);
		// The single filter is both the only choice and the default, so the dialog opens already
		// filtered.
		dlg.SetDefaultFilter(filter);

		var paths = new System.Collections.Generic.List<string>();
		try
		{
			if (multiple)
			{
				// The anchor's root window becomes the dialog's parent.
				var model = await dlg.OpenMultipleAsync((Gtk.Window)anchor.GetRoot()!);
				// A null model counts as zero items, giving an empty list.
				for (uint i = 0; i < (model?.GetNItems() ?? 0); i++)
					if (model!.GetObject(i) is Gio.File f && f.GetPath() is { } p) paths.Add(p);
			}
			else
			{
				var f = await dlg.OpenAsync((Gtk.Window)anchor.GetRoot()!);
				if (f?.GetPath() is { } p) paths.Add(p);
			}
		}
		catch (GException) { }   // el usuario cancela
		// Any GException from the dialog, cancel or not, ends here with an empty list.
		return paths;
	}

	// ---------- enlaces ----------

	/// <summary>Resuelve un <c>href</c>/<c>src</c> devuelto por la API (relativo o absoluto) contra la raíz del servidor.</summary>
	public static System.Uri Abs(string url) => new(Telronex.Core.Api.TelronexApi.BaseUri, url);

	/// <summary>Abre una URL (relativa o absoluta) en el navegador predeterminado.</summary>
	public static void Open(Widget from, string url) =>
		Gtk.Functions.ShowUri(from.GetRoot() as Gtk.Window, Abs(url).ToString(), 0);

	// ---------- imágenes remotas ----------

	/// <summary>Picture con una imagen remota.</summary>
	public static Picture Picture(string url, int size)
	{
		var pic = Gtk.Picture.New();
		// The size request is square. Cover fills it by cropping, and CanShrink lets the picture
		// render smaller than the image's natural size.
		pic.SetSizeRequest(size, size);
		pic.SetContentFit(ContentFit.Cover);
		pic.SetCanShrink(true);
		pic.AddCssClass("ory-bk-thumb");
		// The Picture is returned at once, with SetPaintable passed as the callback that fills it
		// later.
		Ui.LoadAsync(Abs(url), pic.SetPaintable);
		return pic;
	}

	/// <summary>Convierte un texto con marcas <c>&lt;b&gt;</c> a Pango markup escapando el resto.</summary>
	public static string Markup(string html) =>
		string.Concat(System.Text.RegularExpressions.Regex.Split(html, @"(<b>.*?</b>)").Select(p =>
			p.StartsWith("<b>", System.StringComparison.Ordinal)
				? "<b>" + GLib.Functions.MarkupEscapeText(p[3..^4], -1) + "</b>"
				: GLib.Functions.MarkupEscapeText(p, -1)));

	// ---------- HTTP ----------

	/// <summary>Cliente HTTP de BRAIN: token de sesión del usuario (<see cref="Services.Session.Token"/>), plataforma y versión.</summary>
	public static Telronex.Core.Brain.BrainHttp Http { get; } =
		new(() => Telronex.Desk.Services.Session.Token, "linux", Telronex.Desk.Services.Version);
}
