/*
 * Defines the contract that each Activity sidebar section implements, a factory that builds a
 * section panel from its key, and a helper that adds row selection to list views. RowSelect
 * collects one checkbox per rendered row through Check, recounts them in Changed after every
 * toggle, and uses that count to drive the select-all box and the bulk-delete bar. Per-row actions
 * and bulk delete both build paths or calls from the kind string and record id. After a delete,
 * the list's reload callback runs so it can re-render its rows.
 */
using System.Globalization;
using Telronex.Core.Crm;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

/// <summary>Всяка секция на сайдбара е самостоятелен панел със собствено състояние.</summary>
internal interface IActivitySection
{
    Gtk.Widget Widget { get; }
    /// <summary>
    /// Receives the rest of the navigation path after the section key. ActivityPage gets it from
    /// ActivityNav.Parse, and it may be null.
    /// </summary>
    void Open(string? rest);
}

/// <summary>Създава панела на секцията по ключа ѝ.</summary>
internal static class ActivitySections
{
    /// <summary>
    /// Each call builds a new panel; ActivityPage keeps the result in its dictionary so each
    /// section is built once. An unknown key throws ArgumentOutOfRangeException rather than falling
    /// back to a default section.
    /// </summary>
    public static IActivitySection Create(string key, Action<string, string?> openPage) => key switch
    {
        "dashboard" => new ActivityOverview(openPage),
        "conversations" => new ActivityConversations(openPage),
        "leads" => new ActivityLeads(openPage),
        "contacts" => new ActivityContacts(openPage),
        "clients" => new ActivityClients(openPage),
        "agenda" => new ActivityAgenda(openPage),
        "sales" => new ActivitySales(openPage),
        "tasks" => new ActivityTasks(openPage),
        "automations" => new ActivityAutomations(openPage),
        "calendar" => new ActivityCalendar(openPage),
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "no such section"),
    };
}

/// <summary>
/// Избор на редове в списък: отметки, лента за масово триене и действия за всеки ред.
/// </summary>
internal sealed class RowSelect
{
    private readonly Adw.ToastOverlay _toasts;
    private readonly ActivityBData _data;
    private readonly string _kind;
    private readonly Func<Task> _reload;
    private readonly Action<string> _open;
    private static ActivityBText Tx => ActivityBUi.Words;
    /// <summary>
    /// Holds one entry per row registered since the last Clear, pairing the row's checkbox with its
    /// record id; bulk delete reads ids from it.
    /// </summary>
    private readonly List<(Gtk.CheckButton Check, long Id)> _checks = [];
    private readonly Gtk.Label _n = Ui.Label("", "ory-b-cell-b", false);
    /// <summary>
    /// Reentrancy guard: while it is set, Changed returns at once and the select-all handler does
    /// not fan out to the rows.
    /// </summary>
    private bool _selecting;

    /// <summary>Отметка „избери всички“ за заглавния ред.</summary>
    public Gtk.CheckButton All { get; } = Gtk.CheckButton.New();

    /// <summary>Лента за масово действие; вижда се, щом има отметнат ред.</summary>
    public Gtk.Box Bar { get; } = Gtk.Box.New(Gtk.Orientation.Horizontal, 10);

    public RowSelect(Adw.ToastOverlay toasts, ActivityBData data, string kind,
        Func<Task> reload, Action<string> open)
    {
        _toasts = toasts;
        _data = data;
        _kind = kind;
        _reload = reload;
        _open = open;

        _n.SetValign(Gtk.Align.Center);
        Bar.Append(_n);
        Bar.Append(ActivityBUi.Btn(Tx.W("act.lead.sel_del"), "\uf2ed", "danger",
            () => _ = DeleteSelectedAsync(), true));
        Bar.Append(ActivityBUi.Btn(Tx.W("act.lead.sel_clr"), null, "ghost",
            () => SelectAll(false), false));
        Bar.SetVisible(false);

        All.SetTooltipText(Tx.W("act.lead.sel_all"));
        All.SetValign(Gtk.Align.Center);
        All.OnToggled += (_, _) =>
        {
            // Without the guard, setting the select-all box from Changed would trigger SelectAll
            // and overwrite the rows' own state.
            if (!_selecting) SelectAll(All.GetActive());
        };
    }

    /// <summary>Празна клетка за заглавието на колоната с действия.</summary>
    public static Gtk.Widget ActionsHead() => Gtk.Box.New(Gtk.Orientation.Horizontal, 0);

    /// <summary>
    /// Забравя отметките на старите редове. Вика се преди нареждането на новите.
    /// </summary>
    public void Clear()
    {
        // Recounting with an empty list hides the bar and clears the select-all box.
        _checks.Clear();
        Changed();
    }

    public Gtk.CheckButton Check(long id, string name)
    {
        var check = Gtk.CheckButton.New();
        check.SetTooltipText(name);
        // Всяка промяна преброява отметките наново.
        check.OnToggled += (_, _) => Changed();
        // Ids are not deduplicated, so each render must call Clear first or stale checkboxes stay
        // counted.
        _checks.Add((check, id));
        return check;
    }

    public Gtk.Box Actions(long id, string name)
    {
        var actions = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
        actions.SetHalign(Gtk.Align.End);
        actions.Append(ActivityBUi.IconBtn("\uf06e", Tx.W("act.lead.sel_view"),
            () => _open($"{_kind}/{id}"), false, true));
        actions.Append(ActivityBUi.IconBtn("\uf304", Tx.W("act.lead.sel_edit"),
            () => _open($"{_kind}/{id}?edit=1"), false, false));
        actions.Append(ActivityBUi.IconBtn("\uf2ed", Tx.W("act.lead.sel_rm"),
            () => _ = DeleteOneAsync(id, name), true, true));
        return actions;
    }

    /// <summary>
    /// Клетките на реда отварят записа при щракване; отметката и кутиите
    /// с бутони за действия се прескачат.
    /// </summary>
    public static Gtk.Widget[] Row(Action open, params Gtk.Widget[] cells)
    {
        // A Box whose first child is a Button counts as an actions cell and gets no click gesture,
        // so a button press does not also open the record.
        foreach (var cell in cells)
            if (cell is not Gtk.CheckButton
                && (cell is not Gtk.Box box || box.GetFirstChild() is not Gtk.Button))
            {
                // Действията са кутии с бутони.
                var tap = Gtk.GestureClick.New();
                tap.OnReleased += (_, _) => open();
                cell.AddController(tap);
                cell.SetCursorFromName("pointer");
            }
        return cells;
    }

    public void Changed()
    {
        if (_selecting) return;
        var count = _checks.Count(c => c.Check.GetActive());
        Bar.SetVisible(count > 0);
        // Only the plural text gets {n} replaced. With 3 of 5 checked, the bar shows the plural
        // text with 3, and the select-all box is inconsistent and inactive.
        _n.SetText(count == 1 ? Tx.W("act.lead.sel_one") : Tx.W("act.lead.sel_n")
            .Replace("{n}", count.ToString(CultureInfo.InvariantCulture)));
        _selecting = true;
        All.SetInconsistent(count > 0 && count < _checks.Count);
        // With no rows, the select-all box stays unchecked instead of counting as all selected.
        All.SetActive(_checks.Count > 0 && count == _checks.Count);
        _selecting = false;
    }

    private void SelectAll(bool on)
    {
        _selecting = true;
        // Each row's toggle handler returns early under the guard, so the rows are counted once
        // afterwards instead of once per row.
        foreach (var (check, _) in _checks) check.SetActive(on);
        _selecting = false;
        Changed();
    }

    private async Task DeleteSelectedAsync()
    {
        var ids = _checks.Where(c => c.Check.GetActive()).Select(c => c.Id).ToList();
        if (ids.Count == 0) return;
        if (!await ActivityBUi.ConfirmAsync(Bar,
            ids.Count == 1 ? Tx.W("act.lead.sel_qone")
            : Tx.W("act.lead.sel_q").Replace("{n}", ids.Count.ToString(CultureInfo.InvariantCulture)),
            Tx.W("act.lead.sel_rm"))) return;
        // After the batch, one note reports how many were deleted. If fewer than requested
        // succeeded, a second note appears, chosen by the returned flag.
        var (done, any) = await AgendaRecord.DeleteManyAsync(_data, _kind, ids);
        if (done > 0) ActivityBUi.Note(_toasts, Tx.W("act.lead.sel_done")
            .Replace("{n}", done.ToString(CultureInfo.InvariantCulture)));
        if (done < ids.Count) ActivityBUi.Note(_toasts, any
            ? Strings.Get(Tx.Lang, "cost.none") : Tx.W("bt_save_err"));
        // Reload runs after any confirmed batch, including a partial one, so rows that were
        // deleted disappear.
        await _reload();
    }

    private async Task DeleteOneAsync(long id, string name)
    {
        // Names longer than 80 characters are cut to their first 80; an empty name falls back to a
        // generic delete prompt.
        if (!await ActivityBUi.ConfirmAsync(All,
            name.Length > 0 ? Tx.W("act.lead.sel_q1").Replace("{x}", name.Length > 80 ? name[..80] : name)
                : Tx.W("crm_confirm_delete"), Tx.W("act.lead.sel_rm"))) return;
        try
        {
            // On ApiException the list is not reloaded and only an error note appears.
            await _data.DeleteAsync(_kind, id);
            ActivityBUi.Note(_toasts, Tx.W("act.lead.sel_done").Replace("{n}", "1"));
            await _reload();
        }
        catch (Telronex.Core.Api.ApiException ex) { ActivityBUi.Note(_toasts, AgendaRecord.DeleteError(ex, Tx)); }
    }
}
