/*
 * Helpers for the meeting detail page. SaveFieldAsync writes one field of a meeting through _svc
 * and reports the outcome in a toast. LeadPicker fills a dropdown from the leads list and saves
 * each choice the user makes through SaveFieldAsync. The static builders make guest chips,
 * platform icons and captioned rows for the page's cards.
 */
using System.Text.Json.Nodes;
using GObject;
using Gdk;
using Gio;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Meetings;
using static Telronex.Desk.Views.Ui;

namespace Telronex.Desk.Views;

internal sealed partial class MeetingsPage : IPanelPage
{
    private async Task SaveFieldAsync(long id, string key, JsonNode? value)
    {
        // Only API, HTTP and cancellation errors are caught; they go to stderr and show a failure
        // toast, while any other exception reaches the returned task.
        try { await _svc.SetFieldAsync(id, key, value); Toast(T("bt_saved")); }
        // A failed save has to be visible, not a console-only line.
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        { Console.Error.WriteLine($"meeting {key}: {e.Message}"); Toast(T("mt_fail")); }
    }

    private static Widget GuestPills(ScheduledMeeting m)
    {
        // With no guests, a plain dash is shown instead of an empty box.
        if (m.Guests.Count == 0) return Label("-", "ory-cmb-row-title");
        var box = FlowBox.New();
        box.SetSelectionMode(SelectionMode.None);
        box.SetColumnSpacing(6); box.SetRowSpacing(6);
        box.SetMaxChildrenPerLine(20);
        foreach (var g in m.Guests)
        {
            var chip = Label(g, "ory-chip");
            chip.SetSelectable(true);
            box.Append(chip);
        }
        return box;
    }

    private Widget LeadPicker(ScheduledMeeting m)
    {
        var names = StringList.New([T("crm_no_contact")]);
        var box = DropDown.New(names, null);
        box.SetHalign(Align.Start);
        // ids runs parallel to names: row i of the dropdown holds the lead id ids[i], and row 0 is
        // the null "no contact" entry.
        var ids = new List<long?> { null };
        var ready = false;
        box.OnNotify += (o, a) =>
        {
            if (a.Pspec.GetName() != "selected" || !ready) return;   // not the boot fill
            var i = (int)box.GetSelected();
            // A selection outside ids, such as no selection at all, saves null, the same as
            // choosing row 0.
            long? id = i >= 0 && i < ids.Count ? ids[i] : null;
            _ = SaveFieldAsync(m.Id, "lead_id", id);
        };

        async System.Threading.Tasks.Task Load()
        {
            var hits = await _svc.LeadsAsync();
            // A new contact stays in the list once created.
            if (m.LeadId is long mine && hits.All(h => h.Id != mine))
                hits.Insert(0, new MeetingLead(mine, m.Contact ?? "-", ""));
            while (names.GetNItems() > 0) names.Remove(0);
            ids = [null];
            names.Append(T("crm_no_contact"));
            foreach (var h in hits)
            {
                ids.Add(h.Id);
                names.Append(h.Company.Length > 0 ? $"{h.Name} / {h.Company}" : h.Name);
            }
            // FindIndex compares nullable ids, so a meeting without a lead matches row 0. For
            // example, ids [null, 7, 9] with LeadId 9 selects row 2, and an id that is not found
            // falls back to row 0.
            var at = ids.FindIndex(x => x == m.LeadId);
            // Bootstrap: fill the picker without telling the server the user
            // chose anything. `ready` stays off until the selection has landed.
            ready = false;
            box.SetSelected((uint)(at < 0 ? 0 : at));
            ready = true;
        }
        _ = Load();
        return box;
    }

    internal static string Glyph(string p)
        => p == "teams" ? "\uF3CA" : "\uF03D";   // as PlatformIcon draws it

    /// <summary>An icon, font-awesome. Teams is a brand, so solid does not have it.</summary>
    internal static Label PlatformIcon(string p, double size)
    {
        if (p == "teams") return PanelKit.Icon("\uF3CA", size, "ory-cmb-teams", "brands");
        return PanelKit.Icon("\uF03D", size, p == "zoom" ? "ory-cmb-zoom" : "ory-cmb-meetc", "solid");
    }

    /// <summary>
    /// Maps the flag values 1, 2 and 3 to 1, 2 and 4; every other value, zero included, gives 0.
    /// </summary>
    internal static int ColFor(uint flags)
        => flags switch { 1u => 1, 2u => 2, 3u => 4, _ => 0 };

    internal static Box Section(string glyph, string title2, params (string, Widget)[] rows)
    {
        var body = PanelKit.VBox(0);
        foreach (var (caption, w) in rows)
        {
            var cap = PanelKit.Muted(caption, "ory-cmb-muted");
            // Captions get a fixed 180-pixel width so the value widgets of all rows start in one
            // column.
            cap.SetSizeRequest(180, -1);
            w.SetHexpand(true);
            var line = PanelKit.Row(14, cap, w);
            line.AddCssClass("ory-cmb-topline");
            body.Append(line);
        }
        return Card(glyph, title2, body, "solid");
    }

    /// <summary>A value on the meeting page, selectable.</summary>
    internal static Label Kv(string? text)
    {
        var t = Label(string.IsNullOrEmpty(text) ? "-" : text, "ory-cmb-row-title", true);
        t.SetSelectable(true);
        return t;
    }
}
