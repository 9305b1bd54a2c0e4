using Gtk;
using Telronex.Core.Device;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

// The UI face of the device bridge: let someone else read a folder of
// theirs by pointing at it, and show the last few reads. The native folder
// picker is the whole consent, so nothing is scanned ahead of the choice.
// The list can remove a folder at once, and the activity names what was
// read and where.
// Presenter-only: folders and the action log live in Telronex.Core.Device.
internal static class FolderAccessUi
{
    static Lang L => TelronexApp.Lang;

    static string T(string key) => Strings.Get(L, key);

    // AddTo appends the folders block: the folders the bridge may read, with
    // the remove control on each, then the activity below them.
    public static void AddTo(Box page) => page.Append(Build());

    // Build returns the folders block on its own, with the add button below
    // the rows.
    public static Box Build()
    {
        var list = AccountGtk.VBox(6);
        var log = AccountGtk.VBox(2);
        var add = AccountGtk.Ghost(T("dev.add"));
        add.SetHalign(Align.Start);

        // This local Build shadows the outer method, so every Build() call in this block redraws
        // the rows and the activity in place rather than making a new block. Each part is cleared
        // first so a redraw never doubles its rows.
        void Build()
        {
            AccountGtk.Clear(list);
            var roots = Device.Folders.Roots;
            // With no folders a hint line stands in for the list, and the loop below adds nothing.
            if (roots.Count == 0)
            {
                list.Append(AccountGtk.Sub(T("dev.none")));
            }
            foreach (var folder in roots)
            {
                var row = AccountGtk.HBox(8);
                var path = AccountGtk.Text(folder, "ory-acct-sub");
                path.SetHexpand(true);
                path.SetEllipsize(Pango.EllipsizeMode.Middle);
                path.SetTooltipText(folder);
                path.SetSelectable(true);
                row.Append(path);
                var remove = AccountGtk.Ghost(T("dev.remove"), true);
                remove.SetTooltipText(T("dev.remove") + " " + folder);
                // The handler captures this row's folder, so the button removes exactly the folder
                // shown beside it, then redraws so the row goes away.
                remove.OnClicked += (_, _) => { Device.Folders.Remove(folder); Build(); };
                row.Append(remove);
                list.Append(row);
            }

            AccountGtk.Clear(log);
            // The activity is asked for with a cap of 50. Entries that are not Ok take the error
            // style.
            var lines = Device.Folders.Activity(50);
            if (lines.Count == 0)
            {
                log.Append(AccountGtk.Text(T("dev.activity_none"), "ory-acct-small"));
            }
            foreach (var a in lines)
            {
                var row = AccountGtk.Text(DeviceText.Activity(L, a),
                    a.Ok ? "ory-acct-small" : "ory-error", true);
                row.SetSelectable(true);
                log.Append(row);
            }
        }

        add.OnClicked += async (_, _) =>
        {
            var chosen = await PickAsync(add, null);
            if (chosen != null) Device.Folders.Add(chosen);
            // The list is redrawn even on cancel, so it always matches the store after the dialog
            // closes.
            Build();
        };

        var page = AccountGtk.VBox(10);
        page.Append(AccountGtk.Text(T("dev.folders"), "ory-acct-strong"));
        page.Append(AccountGtk.Sub(T("dev.folders_sub")));
        page.Append(list);
        page.Append(add);
        var actTitle = AccountGtk.Text(T("dev.activity"), "ory-acct-strong");
        actTitle.SetMarginTop(10);
        page.Append(actTitle);
        page.Append(log);
        Build();
        return page;
    }

    // AuthorizeAsync is the whole of asking for a folder: pick it, starting
    // in the standard folder the hint names, then record it.
    public static async System.Threading.Tasks.Task<string?> AuthorizeAsync(Widget from, string? hint)
    {
        var chosen = await PickAsync(from, hint);
        // The result is what Add returns, not the picked path, so callers get the folder as it was
        // recorded.
        return chosen != null ? Device.Folders.Add(chosen) : null;
    }

    // PickAsync opens the native folder dialog, starting in the standard
    // folder the hint names when there is one, and returns the chosen
    // folder's local path, or null if the user cancelled.
    public static async System.Threading.Tasks.Task<string?> PickAsync(Widget from, string? hint)
    {
        var dialog = FileDialog.New();
        dialog.SetAcceptLabel(T("dev.pick"));
        var known = DeviceFolders.Known(hint);
        var dir = known switch
        {
            KnownFolder.Download => GLib.UserDirectory.DirectoryDownload,
            KnownFolder.Documents => GLib.UserDirectory.DirectoryDocuments,
            KnownFolder.Desktop => GLib.UserDirectory.DirectoryDesktop,
            KnownFolder.Pictures => GLib.UserDirectory.DirectoryPictures,
            _ => (GLib.UserDirectory?)null,
        };
        // A hint that is not one of the four known folders leaves the dialog at its own default.
        // The preset is used only when it resolves to a folder that exists on disk.
        if (dir is { } userDir)
        {
            var preset = GLib.Functions.GetUserSpecialDir(userDir);
            if (!string.IsNullOrEmpty(preset) && System.IO.Directory.Exists(preset))
            {
                dialog.SetInitialFolder(Gio.FileHelper.NewForPath(preset));
            }
        }
        try
        {
            // The dialog is parented to the window holding from, and opens unparented when the
            // root is not a Window. GetPath is null for a location with no local path.
            return (await dialog.SelectFolderAsync(from.GetRoot() as Window))?.GetPath();
        }
        catch (GLib.GException)
        {
            // GTK reports a cancelled dialog as an error, so any GException counts as no choice.
            return null; // dismissed
        }
    }
}
