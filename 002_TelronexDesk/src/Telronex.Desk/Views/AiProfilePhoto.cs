/*
 * Runs a dialog for changing the profile photo and returns the resulting photo address, or null if
 * the dialog closed without a change. The user can choose a gallery avatar, which is shown in the
 * large preview, or load a local image, which swaps that preview for a square crop editor.
 * Dragging, the mouse wheel and the slider all update shared pan and zoom fields; each change
 * redraws a 240-pixel preview through the service's crop calculation. Saving either uploads a
 * 512-pixel render of that frame or sends the chosen gallery id, and removing falls back to the
 * service's official photo.
 */
using Adw;
using Gdk;
using GdkPixbuf;
using Gio;
using Gtk;
using HeaderBar = Adw.HeaderBar;
using Dialog = Adw.Dialog;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

/// <summary>Profile photo — pick from the gallery, zoom and drag-crop your own,
/// upload / remove it.</summary>
internal sealed class AiProfilePhoto(AiExtrasService svc, Action<string> toast)
{
  private static Lang L => TelronexApp.Lang;
  /// <summary>
  /// Every text lookup is prefixed with "aix.", so T("ph.t") reads the key "aix.ph.t".
  /// </summary>
  private static string T(string key) => Telronex.Core.I18n.Strings.Get(L, "aix." + key);

  private readonly AiExtrasService _svc = svc;
  private readonly Action<string> _toast = toast;
  private readonly Picture _big = Picture.New();
  private readonly Box _crop = Box.New(Orientation.Vertical, 6);
  private readonly Picture _view = Picture.New();
  private readonly Scale _zoom = Scale.NewWithRange(Orientation.Horizontal, 1, 4, 0.01);
  private readonly Box _gallery = Box.New(Orientation.Horizontal, 10);
  private readonly ScrolledWindow _galScroll = ScrolledWindow.New();
  private readonly List<Button> _thumbs = [];
  private Dialog? _dialog;
  /// <summary>
  /// The chosen gallery item; it is cleared when a local file is loaded.
  /// </summary>
  private (string Id, string Url)? _pick;
  /// <summary>
  /// The loaded local image; a non-null value means the crop editor is active and takes priority in
  /// SaveAsync.
  /// </summary>
  private Pixbuf? _photo;
  /// <summary>
  /// Zoom, kept between 1 and 4, and the pan offset, which Draw overwrites with the values returned
  /// by AiExtrasService.Crop.
  /// </summary>
  private double _z = 1, _x, _y;
  /// <summary>
  /// Width, height and offset of the photo inside the 240-pixel frame, as last computed by Draw and
  /// read by Render.
  /// </summary>
  private (double W, double H, double X, double Y) _rect;
  private Uri? _result;
  /// <summary>
  /// Completed when the dialog closes, which resumes ShowAsync.
  /// </summary>
  private TaskCompletionSource? _closed;

  public async Task<Uri?> ShowAsync(Widget parent, Uri? current)
  {
    var column = Box.New(Orientation.Vertical, 0);
    Ui.Margins(column, 18, 22, 22, 22);

    var title = Ui.Label(T("ph.t"), "ory-aix-ph-title");
    title.SetXalign(0.5f);
    title.SetMarginBottom(14);
    column.Append(title);

    _big.SetSizeRequest(220, 220);
    _big.SetCanShrink(true);
    _big.SetContentFit(ContentFit.Cover);
    _big.SetHalign(Align.Center);
    _big.AddCssClass("ory-aix-ph-big");
    _big.SetMarginBottom(16);
    // Loading the current photo and the gallery are both started without awaiting, so the dialog
    // opens right away and fills in as they finish.
    _ = LoadBig(current);
    column.Append(_big);
    column.Append(CropEditor());

    var pick = Ui.Label(T("ph.pick"), "ory-small");
    pick.SetXalign(0.5f);
    pick.SetMarginBottom(6);
    column.Append(pick);

    var row = Box.New(Orientation.Horizontal, 6);
    row.SetMarginBottom(14);
    row.Append(Arrow("\uF104", T("ph.prev"), -220));
    // External lets the gallery scroll without showing a scrollbar; the arrow buttons do the
    // scrolling.
    _galScroll.SetPolicy(PolicyType.External, PolicyType.Never);
    _galScroll.SetHexpand(true);
    _galScroll.SetChild(_gallery);
    row.Append(_galScroll);
    row.Append(Arrow("\uF105", T("ph.next"), 220));
    column.Append(row);

    var up = Wide(T("ph.up"), "primary");
    up.OnClicked += async (_, _) => await UploadAsync();
    var rm = Wide(T("ph.rm"), "plain");
    rm.OnClicked += async (_, _) => await RemoveAsync();
    var save = Wide(T("ph.save"), "accent");
    save.OnClicked += async (_, _) => await SaveAsync();
    var buttons = Box.New(Orientation.Vertical, 8);
    buttons.Append(up);
    buttons.Append(rm);
    buttons.Append(save);
    column.Append(buttons);

    var note = Ui.Label(T("ph.note"), "ory-small", true);
    note.SetJustify(Justification.Center);
    note.SetXalign(0.5f);
    note.SetMarginTop(10);
    column.Append(note);

    _ = GalleryAsync();

    var scroll = ScrolledWindow.New();
    scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
    scroll.SetPropagateNaturalHeight(true);
    scroll.SetChild(column);
    var view = ToolbarView.New();
    view.AddTopBar(HeaderBar.New());
    view.SetContent(scroll);

    _dialog = Dialog.New();
    _dialog.SetContentWidth(420);
    _dialog.SetChild(view);
    _closed = new TaskCompletionSource();
    // TrySetResult is used so that a repeated Closed signal does not throw.
    _dialog.OnClosed += (_, _) => _closed.TrySetResult();
    _dialog.Present(parent);
    await _closed.Task;
    // Stays null unless a save or remove succeeded before the dialog closed.
    return _result;
  }

  /// <summary>A ‹ › scroller arrow beside the gallery.</summary>
  private Button Arrow(string glyph, string name, double by)
  {
    var button = Button.New();
    button.SetChild(Ui.Fa(glyph, 13));
    button.AddCssClass("ory-aix-galbtn");
    button.SetTooltipText(name);
    button.SetValign(Align.Center);
    // Moves the gallery by a fixed 220 pixels per click; the adjustment keeps the value within its
    // scroll range.
    button.OnClicked += (_, _) =>
    {
      var hadj = _galScroll.GetHadjustment();
      hadj.SetValue(hadj.GetValue() + by);
    };
    return button;
  }

  private static Button Wide(string text, string kind)
  {
    var button = Button.NewWithLabel(text);
    button.AddCssClass("ory-aix-wide");
    button.AddCssClass(kind);
    return button;
  }

  /// <summary>Shows a photo, falling back to the official one when nothing was loaded.</summary>
  private async Task LoadBig(Uri? url)
  {
    // If the given address loads nothing, including when it is null, the official photo is shown
    // instead.
    await Ui.LoadAsync(url, _big.SetPaintable);
    if (_big.GetPaintable() is null)
      await Ui.LoadAsync(AiExtrasService.Official, _big.SetPaintable);
  }

  private async Task GalleryAsync()
  {
    try
    {
      var gallery = await _svc.GalleryAsync();
      // A null item list or an ApiException leaves the gallery empty; the error is only logged.
      foreach (var item in gallery.Items ?? [])
      {
        // Uses the thumbnail address when there is one, otherwise the full image address.
        var art = BrainUi.Picture(item.Thumb ?? item.Url, 58);
        art.RemoveCssClass("ory-bk-thumb");
        art.AddCssClass("ory-aix-thumb");
        var thumb = Button.New();
        thumb.SetChild(art);
        thumb.AddCssClass("ory-aix-galitem");
        thumb.SetTooltipText(item.Id);
        thumb.OnClicked += (_, _) => Pick(item, thumb);
        _thumbs.Add(thumb);
        _gallery.Append(thumb);
      }
    }
    catch (ApiException exception)
    {
      Console.Error.WriteLine("avatar gallery: " + exception.Message);
    }
  }

  private void Pick(AvatarItem item, Button button)
  {
    // Drops any loaded local photo so that SaveAsync takes the gallery branch, and shows the large
    // preview again.
    ResetCrop();
    foreach (var other in _thumbs) other.RemoveCssClass("on");
    button.AddCssClass("on");
    // Gallery addresses are resolved against the API base address before loading.
    _ = Ui.LoadAsync(new Uri(TelronexApi.BaseUri, item.Url), _big.SetPaintable);
    _pick = (item.Id, item.Url);
  }

  /// <summary>The square crop editor: the photo dragged and wheel/slider-zoomed; «Save» renders
  /// what the square frames.</summary>
  private Widget CropEditor()
  {
    const int side = 240;
    _view.SetSizeRequest(side, side);
    _view.SetCanShrink(true);
    _view.SetContentFit(ContentFit.Fill);
    _view.SetHalign(Align.Center);
    _view.AddCssClass("ory-aix-crop");
    _view.SetCursorFromName("grab");
    var drag = GestureDrag.New();
    double sx = 0, sy = 0;
    // The start offset is saved because drag updates report the total movement since the drag
    // began, not the step since the last update.
    drag.OnDragBegin += (_, _) =>
    {
      sx = _x;
      sy = _y;
    };
    drag.OnDragUpdate += (_, args) =>
    {
      _x = sx + args.OffsetX;
      _y = sy + args.OffsetY;
      Draw();
    };
    _view.AddController(drag);
    var wheel = EventControllerScroll.New(EventControllerScrollFlags.Vertical);
    wheel.OnScroll += (_, args) =>
    {
      if (_photo is null) return false;
      // Each wheel notch up zooms in by 8% and each notch down zooms out by 7%, for example 3.8 ×
      // 1.08 = 4.104, which is clamped to 4.
      _z = Math.Clamp(_z * (args.Dy < 0 ? 1.08 : 0.93), 1, 4);
      // Keeps the slider in step with wheel zooming; its change handler also redraws.
      _zoom.SetValue(_z);
      Draw();
      return true;
    };
    _view.AddController(wheel);
    _zoom.SetSizeRequest(side, -1);
    _zoom.SetHalign(Align.Center);
    _zoom.SetDrawValue(false);
    _zoom.SetValue(1);
    _zoom.SetTooltipText(T("ph.zoom"));
    _zoom.OnValueChanged += (_, _) =>
    {
      _z = _zoom.GetValue();
      Draw();
    };
    _crop.Append(_view);
    _crop.Append(_zoom);
    var hint = Ui.Label(T("ph.crop"), "ory-small");
    hint.SetXalign(0.5f);
    _crop.Append(hint);
    _crop.SetMarginBottom(12);
    _crop.SetVisible(false);
    return _crop;
  }

  /// <summary>The cropped square, white-filled, at the requested output size.</summary>
  private Pixbuf Render(int size)
  {
    // There is no alpha channel, and the white fill shows wherever the photo does not cover the
    // square.
    var output = Pixbuf.New(Colorspace.Rgb, false, 8, size, size);
    output.Fill(0xFFFFFFFF);
    // _rect is in 240-pixel frame units, so everything is scaled to the output size: at 512, a
    // photo 1000 pixels wide with _rect.W 480 gets source = 0.48 × 2.133 ≈ 1.024.
    var scale = size / 240d;
    // The same factor is used on both axes, which preserves the photo's aspect ratio.
    var source = _rect.W / _photo!.GetWidth() * scale;
    _photo.Composite(output, 0, 0, size, size, _rect.X * scale, _rect.Y * scale,
        source, source, InterpType.Bilinear, 255);
    return output;
  }

  private void Draw()
  {
    if (_photo is null) return;
    // Items 1 to 4 give the drawn rectangle and items 5 and 6 the adjusted pan offset.
    var applied = AiExtrasService.Crop(_photo.GetWidth(), _photo.GetHeight(), _z, _x, _y);
    var (x, y) = (applied.Item5, applied.Item6);
    // Writing the offset back means the next drag starts from the adjusted position.
    _x = x;
    _y = y;
    _rect = (applied.Item1, applied.Item2, applied.Item3, applied.Item4);
    _view.SetPaintable(Texture.NewForPixbuf(Render(240)));
  }

  private void ResetCrop()
  {
    _photo = null;
    _x = _y = 0;
    _z = 1;
    _zoom.SetValue(1);
    _crop.SetVisible(false);
    _big.SetVisible(true);
  }

  private async Task UploadAsync()
  {
    var picked = await BrainUi.PickAsync(_big, T("ph.up"), [".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp"]);
    if (picked.Count == 0) return;
    try
    {
      var raw = Pixbuf.NewFromFile(picked[0]);
      // Uses the EXIF orientation when one is applied, otherwise the image as read.
      _photo = raw.ApplyEmbeddedOrientation() ?? raw;
    }
    catch (GLib.GException exception)
    {
      Console.Error.WriteLine("avatar file: " + exception.Message);
      _toast(T("ph.badimg"));
      return;
    }
    _pick = null;
    foreach (var other in _thumbs) other.RemoveCssClass("on");
    _x = _y = 0;
    _z = 1;
    _zoom.SetValue(1);
    _big.SetVisible(false);
    _crop.SetVisible(true);
    Draw();
  }

  private async Task SaveAsync()
  {
    try
    {
      string url;
      if (_photo is not null)
      {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"telronex-avatar-{Environment.ProcessId}.jpg");
        // Renders at 512 pixels into a temporary JPEG named with the process id, then reads the
        // bytes back and deletes the file.
        Render(512).Savev(path, "jpeg", ["quality"], ["88"]);
        var bytes = await System.IO.File.ReadAllBytesAsync(path);
        System.IO.File.Delete(path);
        // An upload that returns no address is treated like an API failure and reported by the
        // catch block.
        var uploaded = await _svc.UploadAsync(bytes) ?? throw new ApiException(null, "no url");
        url = uploaded;
      }
      else if (_pick is { } chosen)
      {
        // Uses the address returned by the server, or the gallery item's own address if none comes
        // back.
        url = await _svc.PickAsync(chosen.Id) ?? chosen.Url;
      }
      else
      {
        // With nothing chosen, the dialog closes without changing the result.
        _dialog?.Close();
        return;
      }
      // Save and remove set the result before closing, so ShowAsync returns the new photo.
      _result = AiExtrasService.Fresh(url);
      _toast(Strings.Get(L, "w.bt_saved") + " ✓");
      _dialog?.Close();
    }
    catch (ApiException exception)
    {
      Console.Error.WriteLine("avatar save: " + exception.Message);
      _toast(Strings.Get(L, "w.bt_save_err"));
    }
  }

  private async Task RemoveAsync()
  {
    try
    {
      await _svc.RemoveAsync();
      // After a removal the caller receives the official photo address instead of null.
      _result = AiExtrasService.Official;
      _toast(T("ph.ok") + " ✓");
      _dialog?.Close();
    }
    catch (ApiException exception)
    {
      Console.Error.WriteLine("avatar remove: " + exception.Message);
      _toast(T("ph.err"));
    }
  }
}
