/*
 * Shows one window listing the devices on an account against a device limit and lets the user
 * disconnect one with a two-press confirmation. The static _open holds the single instance: Open
 * reuses it and only swaps in the newer limit, and CloseIfOpen closes it. The constructor builds
 * and presents the window, then LoadAsync fetches the limit view and draws a row per device.
 * DisconnectAsync uses _confirming and _busy to arm and run one disconnect at a time, then retries
 * the device check and reloads if this computer is still not freed. _closed is checked after
 * awaits so a closed window is not updated.
 */
using System;
using System.Threading.Tasks;
using GLib;
using Gtk;
using Telronex.Core.Device;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

internal sealed class LimitWindow
{
    /// <summary>
    /// The one window shown, or null once it is closed by either path.
    /// </summary>
    private static LimitWindow? _open;

    private DeviceLimit _limit;
    /// <summary>
    /// The row button currently armed for confirmation; reset on every reload since those buttons
    /// are removed.
    /// </summary>
    private Button? _confirming;
    /// <summary>
    /// Blocks presses on every row while a disconnect request or retry is running.
    /// </summary>
    private bool _busy;
    private bool _closed;

    private static Lang L => TelronexApp.Lang;
    private static string T(string key) => Strings.Get(L, key);

    // Opening twice keeps the first window and hands it the newer limit.
    public static void Open(Adw.Application app, DeviceLimit limit)
    {
        // Only stores the limit; nothing reloads, and LoadAsync uses it only when Device.Loop is
        // null.
        if (_open is { } shown) { shown._limit = limit; return; }
        _open = new LimitWindow(app, limit);
    }

    public static void CloseIfOpen()
    {
        if (_open is not { } shown) return;
        _open = null;
        shown.Close();
    }

    private readonly Adw.Window _w = Adw.Window.New();
    private readonly Label _title = AccountGtk.Text("", "ory-acct-strong", true);
    private readonly Label _used = AccountGtk.Text("", "ory-acct-small", false);
    private readonly Box _list = AccountGtk.VBox(8);
    private readonly Button _up = Button.NewWithLabel("");
    private readonly DeviceLink _link = new(Services.Api);

    private LimitWindow(Adw.Application app, DeviceLimit limit)
    {
        _limit = limit;
        _w.SetApplication(app);
        _w.SetTitle("TELRONEX");
        _w.SetDefaultSize(500, 600);
        _w.SetSizeRequest(400, 420);

        var box = AccountGtk.VBox(4);
        Ui.Margins(box, 6, 20, 20, 20);
        box.Append(_title);
        _used.SetMarginBottom(10);
        box.Append(_used);

        var scroll = ScrolledWindow.New();
        scroll.SetChild(_list);
        scroll.SetVexpand(true);
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        box.Append(scroll);

        _up.SetLabel(T("dev.lim_up"));
        _up.AddCssClass("flat");
        _up.AddCssClass("ory-link");
        _up.SetHalign(Align.Center);
        _up.SetMarginTop(12);
        // Stays hidden until LoadAsync learns the account is on the free tier.
        _up.SetVisible(false);
        _up.OnClicked += (_, _) => Ui.OpenUri(DeviceText.UpgradeUri(L).ToString());
        box.Append(_up);

        var bar = Adw.ToolbarView.New();
        var header = Adw.HeaderBar.New();
        header.SetShowTitle(false);
        bar.AddTopBar(header);
        bar.SetContent(box);
        _w.SetContent(bar);

        // Returning false lets the close go ahead; _open is cleared only if it still points at
        // this window.
        _w.OnCloseRequest += (_, _) =>
        {
            _closed = true;
            if (ReferenceEquals(_open, this)) _open = null;
            return false;
        };
        _w.Present();
        _ = LoadAsync();
    }

    private void Message(string text, bool retry)
    {
        AccountGtk.Clear(_list);
        var label = AccountGtk.Sub(text);
        Ui.Margins(label, 10, 2, 10, 2);
        _list.Append(label);
        // Only the error and empty-list messages offer a retry.
        if (!retry) return;
        var again = AccountGtk.Primary(T("dev.lim_retry"), false);
        again.SetHalign(Align.Start);
        again.OnClicked += (_, _) => _ = LoadAsync();
        _list.Append(again);
    }

    // The device list, each row with its last-seen time in the date format the
    // view carries; a moment that cannot be shown is left out.
    private async Task LoadAsync()
    {
        Message("…", false);
        // The running device loop's limit and id take precedence; with no loop the stored limit
        // and an empty id are used.
        var view = await _link.LimitViewAsync(Device.Loop?.Limit ?? _limit,
            Device.Loop?.Me.Id ?? "", T);
        if (_closed) return;

        _title.SetText(DeviceText.LimitTitle(L, view.Limit));
        _used.SetText(DeviceText.LimitUsed(L, view.Used, view.Limit));
        // Title, usage and upgrade link are set before the Ok check, so they update even when the
        // list fails.
        _up.SetVisible(view.Free);

        if (!view.Ok) { Message(T("dev.lim_err"), true); return; }
        if (view.Rows.Count == 0) { Message(T("dev.lim_empty"), true); return; }

        AccountGtk.Clear(_list);
        _confirming = null;
        foreach (var r in view.Rows)
        {
            var row = AccountGtk.HBox(12);
            row.AddCssClass("ory-dash-card");

            var text = AccountGtk.VBox(2);
            text.SetHexpand(true);
            text.SetValign(Align.Center);

            var name = AccountGtk.Text(r.Name, "ory-acct-strong", false);
            name.SetEllipsize(Pango.EllipsizeMode.End);
            text.Append(name);

            var seen = DeviceText.LastSeen(L, r.LastSeen, view.DateFormat);
            // A null or empty last-seen text leaves that line out of the row.
            if (seen is { Length: > 0 }) text.Append(AccountGtk.Text(seen, "ory-acct-small", false));

            row.Append(text);

            // The first press asks for confirmation; a second press disconnects.
            var off = AccountGtk.Ghost(T("dev.lim_off"), true, false);
            off.OnClicked += (_, _) => _ = DisconnectAsync(r, off);
            row.Append(off);

            _list.Append(row);
        }
    }

    private static void Paint(Button b, bool confirm)
    {
        b.SetLabel(T(confirm ? "dev.lim_confirm" : "dev.lim_off"));
        if (confirm)
        {
            b.RemoveCssClass("ory-acct-ghost");
            b.AddCssClass("ory-acct-danger");
            return;
        }
        b.RemoveCssClass("ory-acct-danger");
        b.AddCssClass("ory-acct-ghost");
    }

    private async Task DisconnectAsync(LimitRow r, Button b)
    {
        if (_busy) return;
        // A press on a button that is not armed resets any armed one to its normal label and arms
        // this one instead.
        if (!ReferenceEquals(_confirming, b))
        {
            if (_confirming != null) Paint(_confirming, false);
            _confirming = b;
            Paint(b, true);
            return;
        }
        _busy = true;
        b.SetSensitive(false);
        var locked = await _link.DisconnectAsync(r);
        // A window closed during the request is left alone, including its _busy flag.
        if (_closed) return;
        // On failure the button is restored and disarmed, and the usage line shows the failure
        // text.
        if (!locked)
        {
            _busy = false;
            b.SetSensitive(true);
            _confirming = null;
            Paint(b, false);
            _used.SetText(T("dev.lim_fail"));
            return;
        }
        // Once disconnected, retry the device check; if this computer is still
        // not freed, reload the list.
        var freed = await (Device.Loop?.RetryAsync() ?? Task.FromResult(false));
        _busy = false;
        if (!freed && !_closed) await LoadAsync();
    }

    private void Close()
    {
        // Guards against closing twice, since CloseIfOpen and the close-request handler can both
        // reach here.
        if (_closed) return;
        _closed = true;
        _w.Close();
    }
}
