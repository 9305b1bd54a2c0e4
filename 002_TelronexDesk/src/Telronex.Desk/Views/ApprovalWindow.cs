/*
 * Shows one modal window per device action the AI asks to perform and reports a single Decision
 * through the answer callback. A static slot holds the window currently open, and Show closes any
 * earlier one without answering it. The buttons and Escape both go through Answer, which reports
 * first and then closes the window. A close from the title bar reports Refuse, and the _closed
 * flag keeps a close made by the code from reporting a second time.
 */
using Adw;
using Gtk;
using Telronex.Core.Device;
using Telronex.Core.I18n;
using static Telronex.Core.I18n.Strings;

namespace Telronex.Desk.Views;

/// <summary>
/// An action the AI asks to perform on the device, answered in one modal window:
/// approve, always approve or refuse; Escape refuses. Owns its own Adw.Window.
/// </summary>
sealed class ApprovalWindow
{
    static Lang L => TelronexApp.Lang;
    static string T(string key) => Get(L, key);

    /// <summary>
    /// The one pending ask window; each Show replaces it.
    /// </summary>
    static ApprovalWindow? _open;

    public static void Show(Adw.Application app, ApprovalAsk ask, System.Action<Decision> answer)
    {
        // The earlier window closes through Close, which sets _closed first, so its requester
        // never receives a Decision.
        CloseIfOpen();
        _open = new ApprovalWindow(app, ask, answer);
    }

    /// <summary>Closes the pending ask, if any, without answering it.</summary>
    public static void CloseIfOpen()
    {
        // The slot is emptied before closing, so the close-request handler already finds _open no
        // longer pointing at the old window.
        var old = _open;
        _open = null;
        old?.Close();
    }

    readonly Adw.Window _w = Adw.Window.New();
    readonly System.Action<Decision> _answer;
    /// <summary>
    /// Marks a close started by the code rather than by the user, and makes Close do nothing on a
    /// second call.
    /// </summary>
    bool _closed;

    ApprovalWindow(Adw.Application app, ApprovalAsk ask, System.Action<Decision> answer)
    {
        _answer = answer;
        _w.SetApplication(app);
        _w.SetTitle("TELRONEX");
        _w.SetDefaultSize(460, 340);
        _w.SetResizable(false);

        var col = AccountGtk.VBox(8);
        Ui.Margins(col, 6, 18, 18, 18);

        // The asking AI's photo and name open the frame.
        var head = AccountGtk.HBox(10);
        var who = ActivityAUi.AiPhoto(34);
        who.SetValign(Align.Center);
        head.Append(who);
        var title = AccountGtk.Text(DeviceText.AskTitle(L, Services.Session.Me?.AiName), "ory-acct-strong", wrap: true);
        title.SetValign(Align.Center);
        head.Append(title);
        col.Append(head);
        // The model's own words, when it said anything.
        if (ask.Say.Length > 0) col.Append(AccountGtk.Sub(ask.Say));
        var action = AccountGtk.VBox(2);
        action.Append(AccountGtk.Text(DeviceText.Verb(L, ask.Action, false), "ory-acct-strong", false));
        var path = AccountGtk.Text(ask.Path, "ory-acct-sub", true);
        path.SetSelectable(true);
        action.Append(path);
        if (ask.Dst.Length > 0)
        {
            var dest = AccountGtk.Text("→ " + ask.Dst, "ory-acct-small", true);
            dest.SetSelectable(true);
            action.Append(dest);
        }
        var pathScroll = Gtk.ScrolledWindow.New();
        pathScroll.SetChild(action);
        pathScroll.SetVexpand(true);
        pathScroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        var card = AccountGtk.VBox(0);
        card.AddCssClass("ory-dash-card");
        card.Append(pathScroll);
        card.SetVexpand(true);
        col.Append(card);

        var approve = AccountGtk.Primary(T("dev.ap_approve"), false);
        approve.OnClicked += delegate { Answer(Decision.Approve); };
        var all = AccountGtk.Ghost(T("dev.ap_all"), false, true);
        all.OnClicked += delegate { Answer(Decision.AlwaysApprove); };
        var refuse = AccountGtk.Ghost(T("dev.ap_refuse"), true, false);
        refuse.OnClicked += delegate { Answer(Decision.Refuse); };
        foreach (var b in new[] { approve, all, refuse })
        {
            b.SetHexpand(true);
            col.Append(b);
        }
        approve.SetMarginTop(6);

        var view = ToolbarView.New();
        var headerBar = Adw.HeaderBar.New();
        headerBar.SetShowTitle(false);
        view.AddTopBar(headerBar);
        view.SetContent(col);
        _w.SetContent(view);

        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // 0xff1b is the Escape keysym. Any other key returns false, so it goes on to the
            // window's other handlers.
            if (e.Keyval != 0xff1b) return false;
            Answer(Decision.Refuse);
            return true;
        };
        _w.AddController(keys);
        _w.OnCloseRequest += (_, _) =>
        {
            // Example: the title-bar close finds _closed false and reports Refuse, while Answer →
            // CloseIfOpen → Close has already set _closed, so nothing more is reported.
            var byUser = !_closed;
            _closed = true;
            if (ReferenceEquals(_open, this)) _open = null;
            if (byUser) _answer(Decision.Refuse);
            // Returning false lets the window go ahead and close.
            return false;
        };
        _w.Present();
    }

    void Answer(Decision d)
    {
        // The decision is reported before the window closes, because once Close has set _closed,
        // the close handler adds no Refuse on top.
        _answer(d);
        CloseIfOpen();
    }

    void Close()
    {
        if (_closed) return;
        _closed = true;
        _w.Close();
    }
}
