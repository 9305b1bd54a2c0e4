/*
 * A GTK section that lists, shows, edits and creates CRM leads, contacts or clients inside one
 * Stack, with pages named "list", "card" and "new". Open turns a route into one of those pages.
 * The list page fetches pages of records with stage, type, period and search filters, draws them
 * into a grid with per-row checkboxes, and can delete several records in batches. The card page
 * fetches one record into _l and _d and draws it. Each field row can be swapped for an inline
 * editor that sends a partial PUT through PutAsync, which redraws the whole card. The new page
 * keeps a local draft in _new, which AI fill can complete, until CreateAsync posts it.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.Crm;
using Action = System.Action;
using Grid = Gtk.Grid;
using Calendar = Gtk.Calendar;
using LContact = Telronex.Core.Crm.Lead;

namespace Telronex.Desk.Views;

/// <summary>Leads, contactos e clientes na actividade: lista com filtros e selecção, ficha com edição campo a campo e novo registo com preenchimento por IA.</summary>
internal sealed class ActivityALeads : IActivitySection
{
    /// <summary>
    /// The stack is the only widget handed out; every page is swapped into it by Show, so callers
    /// never hold a page directly.
    /// </summary>
    public Widget Widget => _root;
    /// <summary>
    /// All navigation goes through this callback with a section name and a path such as
    /// "/activity/leads/42"; nothing in the class calls Open on itself.
    /// </summary>
    private readonly Action<string, string> _openPage;
    /// <summary>
    /// True for both the contacts and the clients mode, because the constructor ORs the two flags.
    /// </summary>
    private readonly bool _contacts;
    private readonly bool _clients;
    /// <summary>
    /// The token is passed as a lambda, so it is read each time CrmA invokes it rather than fixed
    /// when the section is built.
    /// </summary>
    private readonly CrmA _crm = new(Services.Api, () => Services.Session.Token);
    /// <summary>
    /// Holds at most one child per name, "list", "card" or "new", because Show removes any older
    /// child with the same name first.
    /// </summary>
    private readonly Stack _root = Stack.New();
    /// <summary>
    /// Reassigned to the overlay of whichever page was drawn last, so Toast and Failed show their
    /// message on the visible page.
    /// </summary>
    private Adw.ToastOverlay _toasts = Adw.ToastOverlay.New();
    /// <summary>
    /// Stage filter sent with every list request; set by the constructor per mode and changed by
    /// the stage chips.
    /// </summary>
    private string _stage;
    /// <summary>
    /// Type filter, changed only by the chips in contacts mode; the empty string means no type
    /// filter.
    /// </summary>
    private string _type = "";
    /// <summary>
    /// Pairs of request value and label; the empty value is the "all" period, and the others are
    /// the day counts 7, 30 and 90.
    /// </summary>
    private readonly (string V, string T)[] _periods;
    private readonly DropDown _period;
    /// <summary>
    /// Remembered across visits, so reopening the list or reloading after a delete stays on the
    /// same page.
    /// </summary>
    private int _page = 1;
    private readonly SearchEntry _search = SearchEntry.New();
    private readonly Wrap _chips = Wrap.New();
    /// <summary>
    /// Built lazily on the first ShowList and then reused, so the search, period and chip handlers
    /// are wired only once.
    /// </summary>
    private Adw.ToastOverlay? _listPage;
    private readonly Grid _table = Grid.New();
    private readonly Label _count = ActivityAUi.Label("", "ory-aa-muted");
    private readonly Box _pager = Box.New(Orientation.Horizontal, 8);
    private readonly Box _selBar = Box.New(Orientation.Horizontal, 10);
    private readonly Label _selN = ActivityAUi.Label("", "ory-aa-bold");
    private readonly CheckButton _all = CheckButton.New();
    /// <summary>
    /// Checkbox and record pairs for the rows now in the grid; rebuilt on every load, so selection
    /// never outlives a reload.
    /// </summary>
    private readonly List<(CheckButton Box, LContact Row)> _checks = [];
    /// <summary>
    /// Id of the pending GLib timeout for the search debounce; zero means no timeout is pending.
    /// </summary>
    private uint _debounce;
    /// <summary>
    /// Incremented by every LoadAsync call so that a response can tell whether a newer request has
    /// started since.
    /// </summary>
    private int _loadSeq;
    /// <summary>
    /// Set while code changes checkboxes itself, so the toggled handlers neither recount nor
    /// recurse.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Empty placeholders until ShowCardAsync loads a record, so drawing code never meets null
    /// here.
    /// </summary>
    private LContact _l = new();
    private LeadDetail _d = new(null, null, null, null, null);
    /// <summary>
    /// Replaced by Identity on every card draw; NameRow and EditHeadName only swap its children.
    /// </summary>
    private Gtk.Box _nameRow = Gtk.Box.New(Orientation.Horizontal, 4);

    /// <summary>
    /// clients implies contacts, so the three modes are leads (false, false), contacts (true,
    /// false) and clients (true or false, true).
    /// </summary>
    public ActivityALeads(Action<string, string> openPage, bool contacts, bool clients = false)
    {
        _openPage = openPage;
        _clients = clients;
        _contacts = contacts | clients;
        // Starting stage filter: "clients" in clients mode, "" (no stage filter) in contacts mode,
        // and "open" for leads.
        _stage = clients ? "clients" : (contacts ? "" : "open");
        _periods =
        [
            ("", ActivityAUi.T("act.lead.period_all")), ("7", ActivityAUi.T("act.lead.period_7")),
            ("30", ActivityAUi.T("act.lead.period_30")), ("90", ActivityAUi.T("act.lead.period_90")),
        ];
        // The dropdown starts on the "" entry, which is the all-periods choice.
        _period = ActivityAUi.Select(_periods, "");
        _search.SetPlaceholderText(ActivityAUi.T("act.lead.search_leads"));
        // A height of -1 keeps the entry's natural height; only the width is fixed at 360.
        _search.SetSizeRequest(360, -1);
        _root.Hexpand = true;
        _root.Vexpand = true;
    }

    /// <summary>
    /// Routes a path to a page: "new" opens the draft form, "42" opens card 42, "42?edit=1" opens
    /// it with the name in edit mode, and anything else opens the list.
    /// </summary>
    public void Open(string rest)
    {
        // Null is treated as "", which falls through to the list.
        var parts = (rest ?? "").Split('?');
        var path = parts[0].Trim('/');
        // The marker is searched for in the whole string, so it is found in the query part after
        // "?".
        var edit = (rest ?? "").Contains("edit=1", StringComparison.Ordinal);
        if (path == "new") { ShowNew(); return; }
        // NumberStyles.None rejects signs, spaces and separators, so "-3" or "1,000" falls through
        // to the list; the task is not awaited and handles its own ApiException.
        if (long.TryParse(path, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) { _ = ShowCardAsync(id, edit); return; }
        ShowList();
    }

    /// <summary>
    /// Removing a same-named child first keeps one page per name; for "list" the same cached widget
    /// is removed and added back.
    /// </summary>
    private void Show(Widget page, string name)
    {
        var old = _root.GetChildByName(name);
        if (old is not null) _root.Remove(old);
        _root.AddNamed(page, name);
        _root.SetVisibleChildName(name);
    }

    /// <summary>
    /// Every message goes to the overlay held in _toasts at the time of the call, not to the page
    /// that started the action.
    /// </summary>
    private void Toast(string text) => ActivityAUi.Toast(_toasts, text);
    /// <summary>
    /// Used after successful saves, deletes and moves alike.
    /// </summary>
    private void Saved() => Toast(ActivityAUi.T("act.lead.saved") + " ✓");

    /// <summary>
    /// Status 402 shows the no-credits text, an error detail of "contact_required" shows the
    /// selection hint, and anything else, including a null exception, shows the generic save error.
    /// </summary>
    private void Failed(Exception? e = null) => Toast(e is ApiException { Status: HttpStatusCode.PaymentRequired }
        ? ActivityAUi.T("act.lead.no_credits")
        : e is ApiException { Detail: "contact_required" } ? ActivityAUi.T("act.lead.sel_need") : ActivityAUi.T("act.lead.save_err"));

    // secção de regresso — clientes são leads com estado cliente e têm a sua própria secção.
    private string BackSec => _clients ? "clients" : (_contacts ? "contacts" : "leads");

    /// <summary>
    /// Builds the list page once and then, on every call, makes it current again and reloads the
    /// remembered page with the current filters.
    /// </summary>
    private void ShowList()
    {
        if (_listPage is null)
        {
            // ActivityAUi.Page gives the outer overlay, kept for toasts, and the inner column that
            // the controls are appended to.
            var (root, col) = ActivityAUi.Page();
            _listPage = root;
            // Exportar antes do adicionar: o «+ Adicionar» é o chamariz, não o último botão do canto.
            var csv = ActivityAUi.Btn("CSV", "\uF6DD", "ghost", false, false);
            // A null result from the export is reported with the generic error; otherwise the
            // bytes are saved under a name stamped with the local date in yyyyMMdd form.
            csv.OnClicked += async (_, _) =>
            {
                var bytes = await _crm.ExportCsvAsync("leads");
                if (bytes is not null) await ActivityAUi.SaveAsync(csv, bytes, $"telronex-leads-{DateTime.Now:yyyyMMdd}.csv");
                else Failed();
            };
            // The button label follows the mode: add client, add contact or add lead.
            var add = ActivityAUi.Btn(
                ActivityAUi.T(_clients ? "act.lead.add_client" : (_contacts ? "act.lead.add_contact" : "act.lead.add_lead")),
                "\uF067", "primary", false, false);
            // Goes through navigation to "/activity/{BackSec}/new", for example
            // "/activity/contacts/new", which Open maps to ShowNew.
            add.OnClicked += (_, _) => _openPage("activity", $"/activity/{BackSec}/new");
            // Header icon, title and hint are chosen by mode the same way, with clients checked
            // first because clients mode also sets _contacts.
            col.Append(ActivityAUi.Head(_clients ? "\uF0C0" : (_contacts ? "\uF2B9" : "\uF234"),
                ActivityAUi.T(_clients ? "act.lead.clients" : (_contacts ? "act.lead.contacts" : "act.lead.leads")),
                ActivityAUi.T(_clients ? "act.lead.clients_hint" : (_contacts ? "act.lead.contacts_hint" : "act.lead.leads_sub")), csv, add));
            // pesquisa, período e chips na mesma barra.
            var bar = Wrap.New();
            // SetAlign(0) on this Wrap and on the chips packs the controls to the start of each
            // line.
            bar.SetChildSpacing(10); bar.SetLineSpacing(10); bar.SetAlign(0);
            bar.Append(_search);
            bar.Append(_period);
            _chips.SetChildSpacing(6); _chips.SetLineSpacing(6); _chips.SetAlign(0);
            bar.Append(_chips);
            col.Append(bar);
            // Debounce: every change cancels the pending timeout and starts a new 300 ms one, so
            // typing "abc" quickly sends one request, not three.
            _search.OnSearchChanged += (_, _) =>
            {
                // Only a non-zero id is removed; the timeout callback zeroes the id, so an expired
                // source is never removed twice.
                if (_debounce != 0) GLib.Functions.SourceRemove(_debounce);
                // Returning false makes the timeout fire once; the search always restarts at page
                // 1.
                _debounce = GLib.Functions.TimeoutAdd(0, 300, () => { _debounce = 0; _ = LoadAsync(1); return false; });
            };
            // Notify fires for every property change, so only the "selected" property reloads,
            // starting again from page 1.
            _period.OnNotify += (__, e) => { if (e.Pspec.GetName() == "selected") _ = LoadAsync(1); };
            // barra de acções sobre os registos seleccionados
            _selBar.Append(_selN);
            // Deletes every checked row through DeleteSelectedAsync, which asks for confirmation
            // first.
            var delSel = ActivityAUi.Btn(ActivityAUi.T("act.lead.sel_del"), "\uF2ED", "danger", true, false);
            delSel.OnClicked += async (_, _) => await DeleteSelectedAsync();
            _selBar.Append(delSel);
            var clear = ActivityAUi.Btn(ActivityAUi.T("act.lead.sel_clr"), null, "ghost", false, false);
            // Clearing unchecks every row through SelectAll, which hides this bar again through
            // SelChanged.
            clear.OnClicked += (_, _) => SelectAll(false);
            _selBar.Append(clear);
            // Hidden until SelChanged counts at least one checked row.
            _selBar.Visible = false;
            col.Append(_selBar);
            _table.SetColumnSpacing(12);
            _table.AddCssClass("ory-aa-table");
            // The grid is wrapped by ActivityAUi.Box before going into the page column.
            col.Append(ActivityAUi.Box(_table, false));
            var foot = Box.New(Orientation.Horizontal, 8);
            // The count label expands so that the pager is pushed to the right end of the footer.
            _count.Hexpand = true;
            foot.Append(_count);
            foot.Append(_pager);
            col.Append(foot);
            _all.SetTooltipText(ActivityAUi.T("act.lead.sel_all"));
            // Header checkbox; when SelChanged sets its Active state, _selecting is true, so the
            // resulting call to SelectAll returns at once.
            _all.OnToggled += (_, _) => SelectAll(_all.Active);
        }
        _toasts = _listPage;
        Show(_listPage, "list");
        _ = LoadAsync(_page);
    }

    // contactos (sem clientes) mostram menos colunas
    private bool Slim => _contacts && !_clients;
    /// <summary>
    /// Places one widget in a single cell, centred vertically and with an optional CSS class.
    /// </summary>
    private void Attach(Widget w, int col, int row, string? css = null)
    { w.Valign = Align.Center; if (css is not null) w.AddCssClass(css); _table.Attach(w, col, row, 1, 1); }
    /// <summary>
    /// Number of grid columns a data row uses, checkbox and actions included: 10 (0 to 9) with
    /// interest and next action, 8 (0 to 7) in slim mode.
    /// </summary>
    private int Columns => Slim ? 8 : 10;

    /// <summary>
    /// Redraws the header row into grid row 0; it is called after the grid has been emptied on each
    /// load.
    /// </summary>
    private void HeaderRow()
    {
        var first = Box.New(Orientation.Horizontal, 0);
        // The shared select-all checkbox still sits in the previous header's box, and a GTK widget
        // can have only one parent, so it is detached before reuse.
        _all.Unparent();
        first.Append(_all);
        first.AddCssClass("ory-aa-cell");
        Attach(first, 0, 0);
        var cols = new List<string>
        {
            ActivityAUi.T("act.lead.f_name"), ActivityAUi.T("act.lead.col_contact"), ActivityAUi.T("act.lead.col_source"),
            ActivityAUi.T("act.lead.f_stage"), ActivityAUi.T("act.lead.f_type"),
        };
        // Interest and next action are headed only outside slim mode, matching the cells that Row
        // adds.
        if (!Slim) { cols.AddRange([ActivityAUi.T("act.lead.f_interest"), ActivityAUi.T("act.lead.f_next")]); }
        cols.Add(ActivityAUi.T("act.lead.col_created"));
        for (var i = 0; i < cols.Count; i++)
        {
            // Headers are upper-cased with the culture returned by CrmFormat.Culture; the header
            // cells start at column 1 because column 0 holds the checkbox.
            var th = ActivityAUi.Label(cols[i].ToUpper(CrmFormat.Culture(ActivityAUi.L)), "ory-aa-th"); th.AddCssClass("ory-aa-cell");
            Attach(th, i + 1, 0);
        }
        var sep = Separator.New(Orientation.Horizontal); sep.AddCssClass("ory-aa-sep");
        // The header separator is grid row 1, so data rows start at row 2.
        _table.Attach(sep, 0, 1, Columns + 1, 1);
    }

    /// <summary>
    /// Loads one page with the current filters and redraws chips, grid, count and pager; errors are
    /// logged and shown as a toast while the old grid stays.
    /// </summary>
    private async Task LoadAsync(int page)
    {
        _page = page;
        // Example: a search load takes sequence 3 and a chip click then takes 4; when the first
        // response arrives, 3 no longer equals 4, so it is dropped.
        var seq = ++_loadSeq;
        try
        {
            // Sends the mode, stage, type, selected period value, trimmed search text and page
            // number.
            var data = await _crm.LeadsAsync(_contacts, _stage, _type, ActivityAUi.Value(_period, _periods), _search.GetText().Trim(), _page);
            // descartar se outro pedido recarregou antes desta resposta.
            if (seq != _loadSeq) return;
            DrawChips(data);
            // Always takes the first child until none is left, because walking to the next sibling
            // would fail once the current child has been removed.
            for (var c = _table.GetFirstChild(); c is not null; c = _table.GetFirstChild()) _table.Remove(c);
            // Cleared along with the grid so that selection counts only the new rows.
            _checks.Clear();
            HeaderRow();
            var items = data.Items ?? [];
            // With no items, a coach widget for the mode fills row 2 across the grid instead of
            // rows.
            if (items.Count == 0) _table.Attach(ActivityAUi.Coach(_clients ? "clients" : (_contacts ? "contacts" : "leads"), _openPage), 0, 2, Columns + 1, 1);
            // Item i goes to grid row 2 + 2i, with its separator at the odd row below, except for
            // the last item: three items use rows 2, 4, 6 and separators 3 and 5.
            for (var i = 0; i < items.Count; i++) Row(items[i], 2 + i * 2, i < items.Count - 1);
            // Shows the server's total count, not the number of rows on this page.
            _count.SetText($"{data.Total} {ActivityAUi.T("act.lead.records")}");
            // The pager is emptied on every load and refilled only when there is more than one
            // page.
            for (var c = _pager.GetFirstChild(); c is not null; c = _pager.GetFirstChild()) _pager.Remove(c);
            if (data.Pages > 1)
            {
                var prev = ActivityAUi.Act("\uF104", "‹");
                // The arrows step from the page number in this response; previous is disabled on
                // page 1 and next is disabled on the last page.
                prev.Sensitive = data.Page > 1; prev.OnClicked += (_, _) => _ = LoadAsync(data.Page - 1);
                var next = ActivityAUi.Act("\uF105", "›");
                next.Sensitive = data.Page < data.Pages; next.OnClicked += (_, _) => _ = LoadAsync(data.Page + 1);
                _pager.Append(prev);
                // The page_of text has its {p} and {n} placeholders replaced with the current page
                // and the page count, written with invariant digits.
                _pager.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.page_of").Replace("{p}", data.Page.ToString(CultureInfo.InvariantCulture)).Replace("{n}", data.Pages.ToString(CultureInfo.InvariantCulture)), "ory-aa-muted"));
                _pager.Append(next);
            }
            // The new rows all start unchecked, so this hides the selection bar and resets the
            // header checkbox.
            SelChanged();
        }
        catch (ApiException e) { Console.Error.WriteLine("leads: " + e.Message); Failed(e); }
    }

    // as pilulas da lista — em contactos sao o tipo, nos leads o estado.
    private void DrawChips(LeadList d)
    {
        // Chips are removed through RemoveFromWrap, because the Wrap may hold either an
        // Adw.WrapBox or a FlowBox.
        for (var c = _chips.Widget.GetFirstChild(); c is not null; c = _chips.Widget.GetFirstChild()) RemoveFromWrap(_chips, c);
        // Missing count maps are treated as empty, so every chip count falls back to the default
        // value.
        var counts = d.Counts ?? [];
        var types = d.Types ?? [];
        List<(string V, string T, int? N)> set;
        // Clients mode shows a single chip whose value is "clients", counted from the "client"
        // entry.
        if (_clients)
            set = [("clients", ActivityAUi.W.Stage("client"), counts.GetValueOrDefault("client"))];
        else if (_contacts)
        {
            // Contacts mode: an "all" chip with value "", one chip per type in CrmWords.Types,
            // then "none"; every count comes from the types map.
            set = [("", ActivityAUi.T("act.lead.all_m"), types.GetValueOrDefault("all"))];
            foreach (var t in CrmWords.Types) set.Add((t, ActivityAUi.W.TypePlural(t), types.GetValueOrDefault(t)));
            set.Add(("none", ActivityAUi.T("act.lead.tp_none"), types.GetValueOrDefault("none")));
        }
        else
        {
            // Leads mode: the "open" chip adds up the new, contacted and qualified counts, for
            // example 4 + 2 + 1 = 7.
            set = [
                ("open", ActivityAUi.T("act.lead.stage_open"),
                    counts.GetValueOrDefault("new") + counts.GetValueOrDefault("contacted") + counts.GetValueOrDefault("qualified")),
            ];
            foreach (var s in new[] { "new", "contacted", "qualified", "lost" })
                set.Add((s, ActivityAUi.W.Stage(s), counts.GetValueOrDefault(s)));
            // The trailing "all" chip has a null count, so its label gets no " · n" suffix.
            set.Add(("", ActivityAUi.T("act.lead.all"), null));
        }
        // The chip matching the filter in use is drawn as active: the type in contacts mode, the
        // stage otherwise.
        var active = _clients ? _stage : (_contacts ? _type : _stage);
        foreach (var (v, t, n) in set)
        {
            // Label form is "Text · 7"; it stays bare when the count is null.
            var b = ActivityAUi.Chip(t + (n is null ? "" : " · " + n), v == active);
            // Each chip sets the filter for its mode and reloads from page 1.
            b.OnClicked += (_, _) =>
            {
                if (_clients) _stage = v;
                else if (_contacts) _type = v;
                else _stage = v;
                _ = LoadAsync(1);
            };
            _chips.Append(b);
        }
    }

    /// <summary>
    /// Removes a child through whichever container type the Wrap holds; any other type is left
    /// untouched.
    /// </summary>
    private static void RemoveFromWrap(Wrap w, Widget child)
    {
        switch (w.Widget)
        {
            case Adw.WrapBox box: box.Remove(child); break;
            case FlowBox flow: flow.Remove(child); break;
        }
    }

    /// <summary>
    /// Draws one record into grid row r; when line is true, a separator also goes into row r + 1.
    /// </summary>
    private void Row(LContact it, int r, bool line)
    {
        // The route section comes from each record's IsContact flag, not from the mode of the
        // list.
        var sec = it.IsContact ? "contacts" : "leads";
        var pick = CheckButton.New();
        pick.SetTooltipText(it.Name ?? "");
        // Manual toggles update the selection bar; toggles made by SelectAll are skipped while
        // _selecting is set.
        pick.OnToggled += (_, _) => { if (!_selecting) SelChanged(); };
        _checks.Add((pick, it));
        Attach(pick, 0, r, "ory-aa-cell");
        var name = Box.New(Orientation.Vertical, 0);
        name.Append(ActivityAUi.Label(it.Name ?? "", "ory-aa-strong", true));
        if (!string.IsNullOrEmpty(it.Company))
            name.Append(ActivityAUi.Label(it.Company + (string.IsNullOrEmpty(it.Role) ? "" : " · " + it.Role), "ory-aa-muted-s", true));
        name.Hexpand = true;
        // The name column gets a wider minimum in slim mode, where fewer columns compete for
        // space.
        name.SetSizeRequest(Slim ? 220 : 140, -1);
        // Name, contact, source, type, interest, next action and created cells each open the card
        // when clicked; the stage tag and the action buttons do not.
        Clickable(name, () => _openPage("activity", $"/activity/{sec}/{it.Id}"));
        Attach(name, 1, r, "ory-aa-cell");
        var contact = Box.New(Orientation.Vertical, 0);
        // Formatted phone and email become one line each; empty ones are left out, so the cell may
        // stay empty.
        foreach (var line2 in new[] { CrmFormat.LeadPhone(it), it.Email }.Where(x => !string.IsNullOrEmpty(x)))
            contact.Append(ActivityAUi.Label(line2, "ory-aa-muted"));
        Clickable(contact, () => _openPage("activity", $"/activity/{sec}/{it.Id}"));
        Attach(contact, 2, r, "ory-aa-cell");
        var src = SourceCell(it.Source);
        Clickable(src, () => _openPage("activity", $"/activity/{sec}/{it.Id}"));
        Attach(src, 3, r, "ory-aa-cell");
        // A missing stage is shown and styled as "new".
        var stage = string.IsNullOrEmpty(it.Stage) ? "new" : it.Stage;
        Attach(ActivityAUi.Tag(ActivityAUi.W.Stage(stage), stage), 4, r, "ory-aa-cell");
        var cat = ActivityAUi.Label(ActivityAUi.W.Type(it.Category), "ory-aa-muted", true);
        Clickable(cat, () => _openPage("activity", $"/activity/{sec}/{it.Id}"));
        Attach(cat, 5, r, "ory-aa-cell");
        // Column counter, so the created and action cells land right after whichever optional
        // columns were added.
        var col = 6;
        if (!Slim)
        {
            var interest = ActivityAUi.Label(it.Interest ?? "", "ory-aa-muted", true); interest.SetMaxWidthChars(22);
            Clickable(interest, () => _openPage("activity", $"/activity/{sec}/{it.Id}"));
            Attach(interest, col++, r, "ory-aa-cell");
            // The ternary covers the whole concatenation, so a due time is shown only when there
            // is a next action text.
            var next = ActivityAUi.Label(string.IsNullOrEmpty(it.NextAction) ? "" : it.NextAction
                + (string.IsNullOrEmpty(it.NextAt) ? "" : "\n" + CrmFormat.DmyTime(it.NextAt)), "ory-aa-muted", true);
            next.SetMaxWidthChars(22);
            Clickable(next, () => _openPage("activity", $"/activity/{sec}/{it.Id}"));
            Attach(next, col++, r, "ory-aa-cell");
        }
        var created = ActivityAUi.Label(CrmFormat.Dmy(it.CreatedAt), "ory-aa-muted");
        Clickable(created, () => _openPage("activity", $"/activity/{sec}/{it.Id}"));
        Attach(created, col++, r, "ory-aa-cell");
        var xs = Box.New(Orientation.Horizontal, 6);
        xs.SetHalign(Align.End);
        // The conversation button needs both the flag and a session key, because the key is what
        // the route is built from.
        if (it.HasConversation && !string.IsNullOrEmpty(it.SessionKey))
        {
            var open = ActivityAUi.Act("\uF086", ActivityAUi.T("act.lead.open_conversation"), true);
            open.OnClicked += (_, _) => OpenConversation(it.SessionKey);
            xs.Append(open);
        }
        var view = ActivityAUi.Act("\uF06E", ActivityAUi.T("act.lead.sel_view"), true);
        view.OnClicked += (_, _) => _openPage("activity", $"/activity/{sec}/{it.Id}");
        xs.Append(view);
        var edit = ActivityAUi.Act("\uF304", ActivityAUi.T("act.lead.sel_edit"));
        // The "?edit=1" suffix makes Open show the card with the name already in edit mode.
        edit.OnClicked += (_, _) => _openPage("activity", $"/activity/{sec}/{it.Id}?edit=1");
        xs.Append(edit);
        var del = ActivityAUi.Act("\uF2ED", ActivityAUi.T("act.lead.sel_rm"), true);
        del.OnClicked += async (_, _) =>
        {
            // The prompt names the record through the {x} placeholder when it has a non-empty
            // name, otherwise it uses the generic confirmation.
            var ask = (it.Name is { Length: > 0 } n) ? ActivityAUi.T("act.lead.sel_q1").Replace("{x}", n) : ActivityAUi.T("act.lead.confirm_delete");
            if (!await ActivityAUi.ConfirmAsync(del, ask, ActivityAUi.T("act.lead.sel_rm"))) return;
            // On success, it reports one deleted record and reloads the same page; a false result
            // shows the generic error.
            if (await _crm.DeleteLeadAsync(it.Id)) { Toast(ActivityAUi.T("act.lead.sel_done").Replace("{n}", "1")); await LoadAsync(_page); }
            else Failed();
        };
        xs.Append(del);
        Attach(xs, col, r, "ory-aa-cell");
        // Spans the same width as the header separator.
        if (line) { var sep = Separator.New(Orientation.Horizontal); sep.AddCssClass("ory-aa-sep"); _table.Attach(sep, 0, r + 1, Columns + 1, 1); }
    }

    // fonte da linha: o icone da fonte mais o nome; vazio -> nada.
    private static Box SourceCell(string? s)
    {
        // Gives an empty box for a missing source, so callers can attach it without checking.
        var b = Box.New(Orientation.Horizontal, 6);
        if (string.IsNullOrEmpty(s)) return b;
        // The icon is added only when CrmWords.SourceIcon has one for the source; the label is
        // shown either way.
        if (CrmWords.SourceIcon(s) is { } ico)
        {
            var i = ActivityAUi.Icon(ico, 12);
            i.AddCssClass("ory-aa-muted");
            b.Append(i);
        }
        b.Append(ActivityAUi.Label(ActivityAUi.W.Source(s), "ory-aa-muted"));
        return b;
    }

    /// <summary>
    /// Recounts checked rows and updates the bar and the header checkbox; 2 of 5 makes it
    /// inconsistent, 5 of 5 makes it active, and 0 rows leave it inactive.
    /// </summary>
    private void SelChanged()
    {
        var n = _checks.Count(c => c.Box.Active);
        _selBar.Visible = n > 0;
        _selN.SetText(n == 1 ? ActivityAUi.T("act.lead.sel_one") : ActivityAUi.T("act.lead.sel_n").Replace("{n}", n.ToString(CultureInfo.InvariantCulture)));
        // Setting _all.Active fires its toggled handler; the flag makes that handler's SelectAll
        // return without changing the rows.
        _selecting = true;
        _all.Inconsistent = n > 0 && n < _checks.Count;
        _all.Active = _checks.Count > 0 && n == _checks.Count;
        _selecting = false;
    }

    /// <summary>
    /// Sets every row checkbox to the same state and then recounts once, instead of once per row.
    /// </summary>
    private void SelectAll(bool on)
    {
        // Also stops the call that comes back from SelChanged setting the header checkbox.
        if (_selecting) return;
        _selecting = true;
        foreach (var c in _checks) c.Box.Active = on;
        _selecting = false;
        SelChanged();
    }

    // apaga os seleccionados em lotes de 5 pedidos paralelos.
    private async Task DeleteSelectedAsync()
    {
        // Ids are collected before the confirmation, so checks changed while the dialog is open
        // are not included.
        var ids = _checks.Where(c => c.Box.Active).Select(c => c.Row.Id).ToList();
        if (ids.Count == 0) return;
        if (!await ActivityAUi.ConfirmAsync(_root,
                ids.Count == 1 ? ActivityAUi.T("act.lead.sel_qone")
                : ActivityAUi.T("act.lead.sel_q").Replace("{n}", ids.Count.ToString(CultureInfo.InvariantCulture)),
                ActivityAUi.T("act.lead.sel_rm"))) return;
        var ok = 0;
        // Sends deletes in groups of up to five at a time and waits for each group: 12 ids make
        // groups of 5, 5 and 2.
        for (var i = 0; i < ids.Count; i += 5)
        {
            var b = await Task.WhenAll(ids.Skip(i).Take(5).Select(x => _crm.DeleteLeadAsync(x)));
            // Counts the true results, one per deleted record.
            ok += b.Count(x => x);
        }
        // A partial run shows both messages: 10 deleted out of 12 gives a toast for 10 and then
        // the generic error.
        if (ok > 0) Toast(ActivityAUi.T("act.lead.sel_done").Replace("{n}", ok.ToString(CultureInfo.InvariantCulture)));
        if (ok < ids.Count) Failed();
        // Reloads even after failures, so the grid shows what is actually left.
        await LoadAsync(_page);
    }

    // clicar na célula abre a ficha.
    private static void Clickable(Widget w, Action open)
    {
        // Opens on button release and gives the cell a pointer cursor.
        var click = Gtk.GestureClick.New();
        click.OnReleased += (_, _) => open();
        w.AddController(click);
        w.SetCursorFromName("pointer");
    }

    /// <summary>
    /// The key is escaped with Uri.EscapeDataString so that characters such as "/" or "?" cannot
    /// break the route.
    /// </summary>
    private void OpenConversation(string key) => _openPage("activity", "/activity/conversations/" + Uri.EscapeDataString(key));

    // ---------- ficha ----------
    private async Task ShowCardAsync(long id, bool editName)
    {
        // Set before any await, so the delete, photo, rule, memory and quick-action handlers all
        // use this id.
        _id = id;
        // A centred spinner fills the "card" page while the record loads.
        var spin = Spinner.New(); spin.Start(); spin.SetSizeRequest(28, 28); spin.Halign = Align.Center; spin.Valign = Align.Center;
        Show(spin, "card");
        try
        {
            // Suggestion values load alongside the record without being awaited; Suggest treats
            // them as empty until they arrive.
            _ = LoadValuesAsync();
            var d = await _crm.LeadAsync(id);
            _d = d;
            // A missing record object becomes an empty one, and Clean prepares the phone fields
            // before drawing.
            _l = Clean(d.Lead ?? new LContact());
            DrawCard();
            // Name editing starts only after DrawCard, because it fills the name row that DrawCard
            // creates.
            if (editName) EditHeadName();
        }
        catch (ApiException e)
        {
            // The failure is logged and the card page becomes a plain message in place of the
            // spinner.
            Console.Error.WriteLine($"lead {id}: {e.Message}");
            var err = ActivityAUi.Label(ActivityAUi.T("act.lead.sx_none"), "ory-aa-dash");
            Ui.Margins(err, 40, 40, 40, 40);
            Show(err, "card");
        }
    }

    /// <summary>
    /// Replaces the whole suggestion map when the request returns.
    /// </summary>
    private async Task LoadValuesAsync() => _vals = await _crm.ValuesAsync();
    /// <summary>
    /// Rule key captured by Clean; LoadRuleAsync prefers it over the editable phone numbers.
    /// </summary>
    private string _keyPhone = "";

    /// <summary>
    /// Returns a copy of the record, since with creates a new one; a phone that CrmFormat.Phone
    /// cannot format becomes PhoneDisplay or "", and a bad WhatsApp becomes "".
    /// </summary>
    private LContact Clean(LContact l)
    {
        _keyPhone = l.RuleKey; // a chave estavel da regra — nao o telefone editado
        return l with { Phone = BadPhone(l.Phone) ? l.PhoneDisplay ?? "" : l.Phone, WhatsApp = BadPhone(l.WhatsApp) ? "" : l.WhatsApp };
    }

    // um número preenchido que não dá um telefone válido
    internal static bool BadPhone(string? x) => !string.IsNullOrEmpty(x) && CrmFormat.Phone(x).Length == 0;

    /// <summary>
    /// Rebuilds the whole card from _l and _d; PutAsync calls it after every save, which also
    /// closes any open editor.
    /// </summary>
    private void DrawCard()
    {
        var (root, col) = ActivityAUi.Page();
        // Toasts now go to this card page.
        _toasts = root;
        var back = ActivityAUi.Btn(ActivityAUi.T("act.lead.back"), "\uF060", "ghost", false, false);
        back.OnClicked += (_, _) => _openPage("activity", $"/activity/{BackSec}");
        var actions = new List<Widget> { back };
        // Conversation button shown only for records flagged with a conversation; the route key is
        // ConversationKey, then SessionKey, then "".
        if (_l.HasConversation)
        {
            var conv = ActivityAUi.Btn(ActivityAUi.T("act.lead.open_conversation"), "\uF086", "ghost", true, false);
            conv.OnClicked += (_, _) => OpenConversation(_l.ConversationKey ?? _l.SessionKey ?? "");
            actions.Add(conv);
        }
        var del = ActivityAUi.Btn(ActivityAUi.T("act.lead.delete"), "\uF2ED", "danger", true, false);
        del.OnClicked += async (_, _) =>
        {
            // After confirmation, a successful delete shows the saved toast and returns to the
            // list of the current mode.
            if (!await ActivityAUi.ConfirmAsync(del, ActivityAUi.T("act.lead.confirm_delete"), ActivityAUi.T("act.lead.delete"))) return;
            if (await _crm.DeleteLeadAsync(_id)) { Saved(); _openPage("activity", $"/activity/{BackSec}"); }
            else Failed();
        };
        actions.Add(del);
        // Company and role joined by " · ", with empty parts dropped, so a role alone shows with
        // no separator.
        var role = string.Join(" · ", new[] { _l.Company, _l.Role }.Where(x => !string.IsNullOrEmpty(x)));
        // An unnamed record gets the generic record title.
        col.Append(ActivityAUi.Head(_contacts ? "\uF2B9" : "\uF234",
            string.IsNullOrEmpty(_l.Name) ? ActivityAUi.T("act.lead.contact_record") : _l.Name, role, actions.ToArray()));
        // esquerda: os campos por secções; direita: IA, memória, atalhos e histórico.
        var page = Box.New(Orientation.Horizontal, 14);
        // The left column takes the spare width; the right column is held at 340 pixels.
        var left = Box.New(Orientation.Vertical, 12); left.Hexpand = true;
        var right = Box.New(Orientation.Vertical, 12); right.SetSizeRequest(340, -1);
        page.Append(left);
        page.Append(right);
        col.Append(page);

        // as linhas ficam registadas para a edição as encontrar.
        _fieldRows.Clear();
        // Every FieldRow call below registers its host and pen in _fieldRows under the field key,
        // and EditField finds rows there.
        left.Append(ActivityAUi.Box(Identity(), true));
        left.Append(ActivityAUi.Section(new FaIcon("\uF2C2", "solid"), ActivityAUi.T("act.lead.fs_identity"), Rows(
            ("name", ActivityAUi.T("act.lead.f_name")), ("company", ActivityAUi.T("act.lead.f_company")), ("role", ActivityAUi.T("act.lead.f_role")),
            ("category", ActivityAUi.T("act.lead.f_type")), ("birthday", ActivityAUi.T("act.lead.f_birthday")),
            ("tags", ActivityAUi.T("act.lead.f_tags"))), null));
        // The WhatsApp, Email and Telegram labels are literal text, not passed through
        // ActivityAUi.T.
        left.Append(ActivityAUi.Section(new FaIcon("\uF2B9", "solid"), ActivityAUi.T("act.lead.fs_contacts"), Rows(
            ("phone", ActivityAUi.T("act.lead.f_phone")), ("whatsapp", "WhatsApp"), ("email", "Email"),
            ("telegram", "Telegram"), ("website", ActivityAUi.T("act.lead.f_website")), ("preferred_channel", ActivityAUi.T("act.lead.f_pref_channel"))), null));
        left.Append(ActivityAUi.Section(new FaIcon("\uF292", "solid"), ActivityAUi.T("act.lead.fs_social"), Rows(
            ("instagram", "Instagram"), ("facebook", "Facebook"), ("linkedin", "LinkedIn"),
            ("x_handle", "X"), ("tiktok", "TikTok")), null));
        // Address fields go through the same FieldRow and editor path as the others.
        left.Append(ActivityAUi.Section(new FaIcon("\uF3C5", "solid"), ActivityAUi.T("act.lead.fs_address"), Rows(
            ("address", ActivityAUi.T("act.lead.f_address")), ("postal", ActivityAUi.T("act.lead.f_postal")),
            ("city", ActivityAUi.T("act.lead.f_city")), ("country", ActivityAUi.T("act.lead.f_country"))), null));
        // Source and created date sit in this section but get no pen, because FieldRow leaves them
        // read-only.
        left.Append(ActivityAUi.Section(new FaIcon("\uF0B1", "solid"), ActivityAUi.T("act.lead.fs_commercial"), Rows(
            ("stage", ActivityAUi.T("act.lead.f_stage")), ("source", ActivityAUi.T("act.lead.col_source")),
            ("interest", ActivityAUi.T("act.lead.f_interest")), ("next_action", ActivityAUi.T("act.lead.f_next")),
            ("created_at", ActivityAUi.T("act.lead.sx_created"))), null));
        // Notes map to the "area" kind, so they are edited in a multi-line text view.
        left.Append(ActivityAUi.Section(new FaIcon("\uF249", "regular"), ActivityAUi.T("act.lead.f_notes"), Rows(("notes", ActivityAUi.T("act.lead.f_notes"))), null));
        // The rule box is one long-lived widget, so it is detached from the previous card before
        // being added to this one.
        _ruleBox.Unparent();
        right.Append(_ruleBox);
        // Shows "…" until LoadRuleAsync replaces the body.
        SetRuleBox(ActivityAUi.Label("…", "ory-aa-dash"));
        right.Append(MemoryBox());
        right.Append(QuickActions());
        // cada linha do histórico abre o registo respectivo.
        right.Append(Block(ActivityAUi.T("act.lead.tasks"), new FaIcon("\uF0AE", "solid"),
            (_d.Tasks ?? []).Select(t => (
                (t.Done ? "✓ " : "") + t.Title,
                CrmFormat.DmyTime(t.DueAt),
                (Widget?)null,
                (Action)(() => _openPage("activity", $"/activity/tasks/{t.Id}")))).ToList()));
        // Meetings open in the "reunioes" section rather than in "activity".
        right.Append(Block(ActivityAUi.T("act.lead.meetings"), new FaIcon("\uF590", "solid"),
            (_d.Meetings ?? []).Select(m => (
                m.Title ?? "",
                CrmFormat.DmyTime(m.Start),
                (Widget?)null,
                (Action)(() => _openPage("reunioes", $"/reunioes/{m.Id}")))).ToList()));
        // Bookings are titled by service, falling back to tipo; the date goes through
        // CrmFormat.DmyOfYmd with the time appended after a space.
        right.Append(Block(ActivityAUi.T("act.lead.bookings"), new FaIcon("\uF274", "solid"),
            (_d.Bookings ?? []).Select(b => (
                b.Service ?? b.Tipo ?? "",
                CrmFormat.DmyOfYmd(b.Date) + " " + b.Time,
                (Widget?)ActivityAUi.Tag(ActivityAUi.W.BookingStatus(b.Status), b.Status),
                (Action)(() => _openPage("activity", $"/activity/agenda/bookings/{b.Id}")))).ToList()));
        // Sales show an amount formatted by CrmFormat.Money and a stage tag.
        right.Append(Block(ActivityAUi.T("act.lead.sales"), new FaIcon("\uF81D", "solid"),
            (_d.Sales ?? []).Select(s => (
                s.Title ?? "",
                CrmFormat.Money(s.Amount, s.Currency, ActivityAUi.L),
                (Widget?)ActivityAUi.Tag(ActivityAUi.W.SaleStage(s.Stage), s.Stage),
                (Action)(() => _openPage("activity", $"/activity/sales/{s.Id}")))).ToList()));
        // Footer with the creation time, plus the AI enrichment time when there is one.
        if (!string.IsNullOrEmpty(_l.CreatedAt))
            right.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.col_created") + ": " + CrmFormat.DmyTime(_l.CreatedAt)
                + (string.IsNullOrEmpty(_l.AiEnrichedAt) ? "" : " · " + ActivityAUi.T("act.lead.ai_enriched") + " " + CrmFormat.DmyTime(_l.AiEnrichedAt)), "ory-aa-tiny", true));
        // The card is shown before the photo, rule and memory arrive; each of those loads fills
        // its own widget later and is not awaited.
        Show(root, "card");
        _ = LoadPhotoAsync();
        _ = LoadRuleAsync();
        _ = LoadMemoryAsync();
    }

    // Identidade da ficha: a inicial no lugar da foto com botão para a mudar, nome editável,
    // origem, tipo e data, e mover para contactos quando ainda é lead.
    private Widget Identity()
    {
        // Avatar on the left, then name, meta line and an optional move button.
        var row = Box.New(Orientation.Horizontal, 16);
        var avatar = Overlay.New();
        // só o conteúdo do avatar é reposto quando a foto chega; o botão da câmara fica por cima
        _avatarHost = Box.New(Orientation.Horizontal, 0);
        // Initial letter: the trimmed name's first character upper-cased, so " eve" gives "E"; an
        // empty name gives "?".
        _avatarHost.Append(ActivityAUi.Avatar((_l.Name ?? "?").Trim() is { Length: > 0 } x ? x[..1].ToUpper(CrmFormat.Culture(ActivityAUi.L)) : "?", 56));
        avatar.SetChild(_avatarHost);
        var cam = Gtk.Button.New();
        cam.SetChild(Ui.Fa("\uF030", 9));
        cam.AddCssClass("ory-aa-cam");
        cam.SetHalign(Align.End); cam.SetValign(Align.End);
        cam.SetTooltipText(ActivityAUi.T("act.lead.photo"));
        // The camera button uploads a new photo through PickPhotoAsync.
        cam.OnClicked += async (_, _) => await PickPhotoAsync(cam);
        // The camera button floats over the bottom-right corner of the avatar.
        avatar.AddOverlay(cam);
        avatar.Valign = Align.Center;
        row.Append(avatar);
        var right = Box.New(Orientation.Vertical, 4);
        right.Valign = Align.Center;
        right.Hexpand = true;
        // A new box on each draw; NameRow fills it with the plain name and pen.
        _nameRow = Box.New(Orientation.Horizontal, 4);
        NameRow();
        right.Append(_nameRow);
        var meta = Box.New(Orientation.Horizontal, 6);
        if (!string.IsNullOrEmpty(_l.Source))
            meta.Append(SourceCell(_l.Source));
        // Type label and created date, skipping empty ones; a "·" goes before an item only when
        // the meta box already has a child, such as the source cell.
        foreach (var m in new[] { string.IsNullOrEmpty(_l.Category) ? null : ActivityAUi.W.Type(_l.Category), CrmFormat.Dmy(_l.CreatedAt) }.Where(x => !string.IsNullOrEmpty(x)))
        {
            if (meta.GetFirstChild() is not null) meta.Append(ActivityAUi.Label("·", "ory-aa-muted"));
            meta.Append(ActivityAUi.Label(m!, "ory-aa-muted"));
        }
        right.Append(meta);
        row.Append(right);
        // Only records that are not yet contacts get the move-to-contacts button.
        if (!_l.IsContact)
        {
            var promote = ActivityAUi.Btn(ActivityAUi.T("act.lead.move"), "\uF2B9", "ghost", false, false);
            promote.Valign = Align.Center;
            promote.OnClicked += async (_, _) =>
            {
                // After the move, navigation opens the same id under the contacts route; a failure
                // shows the mapped error toast.
                try { await _crm.MoveToContactsAsync(_id); Saved(); _openPage("activity", $"/activity/contacts/{_id}"); }
                catch (ApiException e) { Failed(e); }
            };
            row.Append(promote);
        }
        return row;
    }

    /// <summary>
    /// Removes every child by always taking the first, since removal breaks a walk by sibling.
    /// </summary>
    private static void Clear(Gtk.Box b)
    {
        for (var c = b.GetFirstChild(); c is not null; c = b.GetFirstChild()) b.Remove(c);
    }

    // a linha do nome: texto + lapis; ao editar, Enter/✓ grava e Esc/✗ descarta.
    private void NameRow()
    {
        // Restores the read-only name with its pen, and is also the cancel path of the name
        // editor.
        Clear(_nameRow);
        _nameRow.Append(ActivityAUi.Label(_l.Name ?? "", "ory-aa-name"));
        var pen = Pen();
        pen.OnClicked += (_, _) => EditHeadName();
        _nameRow.Append(pen);
    }

    /// <summary>
    /// Swaps the name row for a text entry limited to 120 characters, with save and cancel buttons.
    /// </summary>
    private void EditHeadName()
    {
        Clear(_nameRow);
        var f = ActivityAUi.Field(ActivityAUi.T("act.lead.f_name"), _l.Name ?? "");
        f.SetSizeRequest(260, -1);
        f.SetMaxLength(120);
        _nameRow.Append(f);
        var (ok, no) = OkNo();
        _nameRow.Append(ok);
        _nameRow.Append(no);
        async Task CommitAsync()
        {
            var v = f.GetText().Trim();
            // An empty name is refused with the generic error and the editor stays open.
            if (v.Length == 0) { Failed(); return; }
            // An unchanged name closes the editor without sending a request.
            if (v == (_l.Name ?? "")) { NameRow(); return; }
            // The save button is disabled while the PUT runs; PutAsync then redraws the card,
            // which replaces this row.
            ok.Sensitive = false;
            await PutAsync(new JsonObject { ["name"] = v });
        }
        // Enter in the entry and the save button both commit.
        ok.OnClicked += async (_, _) => await CommitAsync();
        no.OnClicked += (_, _) => NameRow();
        f.OnActivate += async (_, _) => await CommitAsync();
        // Esc goes back to the read-only name without saving.
        Escape(f, NameRow);
        f.GrabFocus();
    }

    // Esc descarta a edição.
    private static void Escape(Widget w, Action cancel)
    {
        // Returning true marks the key as handled so nothing else acts on it; any other key
        // returns false and passes on.
        var key = Gtk.EventControllerKey.New();
        key.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != 0xFF1B) return false;
            cancel();
            return true;
        };
        // On a container, the controller also gets keys pressed in its focused children, because
        // key events bubble up to it.
        w.AddController(key);
    }

    /// <summary>
    /// Small pencil button shared by the name row, the field rows and the draft rows.
    /// </summary>
    private static Gtk.Button Pen()
    {
        var b = Gtk.Button.New();
        b.SetChild(Ui.Fa("\uF303", 11));
        b.AddCssClass("ory-aa-pen");
        b.SetTooltipText(ActivityAUi.T("act.lead.sx_edit"));
        b.Valign = Align.Center;
        return b;
    }

    /// <summary>
    /// Both buttons align to the top, so they stay level with the first line of tall editors such
    /// as text areas.
    /// </summary>
    private static (Gtk.Button Ok, Gtk.Button No) OkNo()
    {
        var ok = Gtk.Button.New();
        ok.SetChild(Ui.Fa("\uF00C", 12));
        ok.AddCssClass("ory-aa-ok"); ok.SetTooltipText(ActivityAUi.T("act.lead.save")); ok.Valign = Align.Start;
        var no = Gtk.Button.New();
        no.SetChild(Ui.Fa("\uF00D", 12));
        no.AddCssClass("ory-aa-no"); no.SetTooltipText(ActivityAUi.T("act.conv.cancel")); no.Valign = Align.Start;
        return (ok, no);
    }

    /// <summary>
    /// One FieldRow per key and label pair, stacked in field order.
    /// </summary>
    private Gtk.Box Rows(params (string K, string L)[] fields)
    {
        var b = Gtk.Box.New(Orientation.Vertical, 0);
        foreach (var (k, l) in fields) b.Append(FieldRow(k, l));
        return b;
    }

    // uma linha da ficha com lápis à direita; a origem (source) e os dados do sistema nao se editam.
    private Widget FieldRow(string key, string label)
    {
        // Label, value host and an optional pen, side by side.
        var row = Box.New(Orientation.Horizontal, 12);
        row.AddCssClass("ory-aa-frow");
        var key_ = ActivityAUi.Label(label, "ory-aa-flabel", true);
        key_.SetSizeRequest(150, -1);
        key_.Valign = Align.Center;
        row.Append(key_);
        var host = Box.New(Orientation.Horizontal, 0);
        host.Hexpand = true;
        host.Valign = Align.Center;
        // The host holds the read-only display, and EditField later swaps it for an editor.
        host.Append(Display(key));
        row.Append(host);
        Gtk.Button? pen = null;
        // Source and created date have no pen, so they can be shown but not edited from the card.
        if (key is not ("source" or "created_at"))
        {
            pen = Pen();
            pen.OnClicked += (_, _) => EditField(key);
            row.Append(pen);
        }
        // Keyed by field, so a second row for the same key would replace the first entry.
        _fieldRows[key] = (host, pen);
        return row;
    }

    private static string Url(string v) => v.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? v : "https://" + v;

    private static Widget Handle(string v, string site)
    {
        v = v.Trim();
        if (v.StartsWith("http", StringComparison.OrdinalIgnoreCase) || v.Split('/')[0].Contains('.'))
            return ActivityAUi.Link(System.Text.RegularExpressions.Regex.Replace(v, @"^https?://(www\.)?", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase), Url(v));
        var h = v.TrimStart('@');
        return ActivityAUi.Link("@" + h, site + h);
    }

    /// <summary>
    /// Value labels are selectable so the text can be copied.
    /// </summary>
    private static Label Plain(string s) { var l = ActivityAUi.Label(s, "ory-aa-fval", true); l.SetSelectable(true); return l; }

    // valor conforme o tipo do campo: link por tipo (tel/mailto/url/site), origem com ícone, data como dd/mm/aaaa.
    private Widget Display(string key)
    {
        // Picks the widget for a field from its raw value, with a dash for empty values.
        var v = _l.Get(key);
        // WhatsApp falls back to the phone, phone links use "tel:+" plus digits, and an empty
        // stage is shown as "new".
        return key switch
        {
            "category" => v.Length > 0 ? Plain(ActivityAUi.W.Type(v)) : ActivityAUi.Dash(),
            "birthday" => v.Length > 0 ? Plain(CrmFormat.Dmy(v)) : ActivityAUi.Dash(),
            "phone" => v.Length > 0 ? ActivityAUi.Link(v, "tel:+" + CrmFormat.Digits(v), new FaIcon("\uF095", "solid")) : ActivityAUi.Dash(),
            "whatsapp" => (_l.WhatsApp is { Length: > 0 } wa ? wa : _l.Phone) is { Length: > 0 } x
                ? ActivityAUi.Link(x, "https://wa.me/" + CrmFormat.Digits(x), new FaIcon("\uF232", "brands")) : ActivityAUi.Dash(),
            "email" => v.Length > 0 ? ActivityAUi.Link(v, "mailto:" + v, new FaIcon("\uF0E0", "regular")) : ActivityAUi.Dash(),
            "telegram" => v.Length > 0 ? Handle(v, "https://t.me/") : ActivityAUi.Dash(),
            "website" => v.Length > 0 ? ActivityAUi.Link(v, Url(v), new FaIcon("\uF0AC", "solid")) : ActivityAUi.Dash(),
            "preferred_channel" => v.Length > 0 ? SourceCell(v) : ActivityAUi.Dash(),
            "instagram" => v.Length > 0 ? Handle(v, "https://instagram.com/") : ActivityAUi.Dash(),
            "facebook" => v.Length > 0 ? Handle(v, "https://facebook.com/") : ActivityAUi.Dash(),
            "linkedin" => v.Length > 0 ? Handle(v, "https://www.linkedin.com/in/") : ActivityAUi.Dash(),
            "x_handle" => v.Length > 0 ? Handle(v, "https://x.com/") : ActivityAUi.Dash(),
            "tiktok" => v.Length > 0 ? Handle(v, "https://www.tiktok.com/@") : ActivityAUi.Dash(),
            "stage" => ActivityAUi.Tag(ActivityAUi.W.Stage(v.Length > 0 ? v : "new"), v.Length > 0 ? v : "new"),
            "source" => v.Length > 0 ? SourceCell(v) : ActivityAUi.Dash(),
            "next_action" => v.Length > 0 ? Plain(v + (string.IsNullOrEmpty(_l.NextAt) ? "" : " · " + CrmFormat.DmyTime(_l.NextAt))) : ActivityAUi.Dash(),
            "created_at" => string.IsNullOrEmpty(_l.CreatedAt) ? ActivityAUi.Dash() : Plain(CrmFormat.Dmy(_l.CreatedAt)),
            _ => v.Length > 0 ? Plain(v) : ActivityAUi.Dash(),
        };
    }

    // PUT parcial; a ficha redesenha-se depois de cada gravacao.
    private async Task PutAsync(JsonObject body)
    {
        // Sends only the fields in body, then adopts the returned record.
        try
        {
            // The returned record replaces _l after passing through Clean.
            var u = await _crm.UpdateLeadAsync(_id, body);
            // a resposta do PUT pode nao trazer a conversa — manter o que ja se sabia.
            _l = Clean(u with { HasConversation = u.HasConversation || _l.HasConversation });
            // as sugestões podem ter mudado com esta gravacao — recarregar
            _vals = null;
            // Suggestions are dropped and fetched again, so values just saved can appear in later
            // editors.
            _ = LoadValuesAsync();
            // Redrawing on success closes the editor and shows the saved values.
            DrawCard();
            // The toast goes to the overlay of the card just drawn.
            Saved();
        }
        catch (ApiException e) { Failed(e); DrawCard(); }
    }

    // as sugestões: valores já usados na conta e listas fixas.
    private Dictionary<string, List<string>>? _vals = null;

    /// <summary>
    /// Builds the suggestion list for a field from the account values and any fixed word lists.
    /// </summary>
    private List<string> Suggest(string key)
    {
        // Before the values have loaded, only the fixed lists contribute.
        var v = _vals ?? [];
        IEnumerable<string> src = key switch
        {
            "role" => (v.GetValueOrDefault("role") ?? []).Concat(ActivityAUi.W.Roles),
            "interest" => (v.GetValueOrDefault("services") ?? []).Concat(v.GetValueOrDefault("interest") ?? []),
            "next_action" => ActivityAUi.W.NextSteps,
            _ => v.GetValueOrDefault(key) ?? [],
        };
        // Drops blank entries and de-duplicates on trimmed, lower-cased text, keeping the first
        // spelling: "Sales" and " sales " give just "Sales".
        return src.Where(x => !string.IsNullOrWhiteSpace(x)).DistinctBy(x => x.Trim().ToLowerInvariant()).ToList();
    }

    // opções dos campos de escolha; o tipo aceita «outro» escrito à mão
    private List<(string V, string T)> Options(string key) => key switch
    {
        "category" =>
        [
            ("", "-"),
            .. CrmWords.Types.Where(t => t != "other").Select(t => (t, ActivityAUi.W.Type(t))),
            .. (_vals?.GetValueOrDefault("category") ?? [])
                .Concat(_l.Category is { Length: > 0 } c && !CrmWords.Types.Contains(c) ? new[] { c } : Array.Empty<string>())
                .Where(x => !CrmWords.Types.Contains(x) && !x.Equals("other", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .Select(x => (x, x)),
            ("other", ActivityAUi.T("act.lead.other_type")),
        ],
        "stage" => CrmWords.Stages.Select(s => (s, ActivityAUi.W.Stage(s))).ToList(),
        _ => [("", "-"), ("whatsapp", "WhatsApp"), ("telegram", "Telegram"), ("email", "Email"), ("phone", ActivityAUi.T("act.lead.src_voice"))],
    };

    /// <summary>
    /// Maps a field key to its editor kind; keys missing here fall back to "text" in EditField.
    /// </summary>
    static readonly Dictionary<string, string> Kind = new()
    {
        ["birthday"] = "date", ["email"] = "email", ["phone"] = "tel", ["whatsapp"] = "tel", ["notes"] = "area",
        ["category"] = "sel", ["stage"] = "sel", ["preferred_channel"] = "sel",
        ["role"] = "combo", ["company"] = "combo", ["city"] = "combo", ["interest"] = "combo",
        ["country"] = "country", ["tags"] = "tags", ["next_action"] = "next",
        // os restantes, incluindo os canais sociais, são texto
    };

    // campo de data dd/mm/aaaa com calendário ao lado
    private static (Widget, Entry) DateField(string dmy, Action? picked = null)
    {
        // A 10-character dd/mm/aaaa entry with a calendar popover beside it.
        var e = ActivityAUi.Field("dd/mm/aaaa", dmy);
        e.SetMaxLength(10);
        e.SetSizeRequest(130, -1);
        var cal = Calendar.New();
        var pop = Popover.New();
        pop.SetChild(cal);
        var btn = MenuButton.New();
        btn.SetChild(Ui.Fa("\uF133", 12, true));
        btn.SetPopover(pop);
        btn.AddCssClass("ory-aa-act");
        // Picking a day writes a zero-padded date, so day 5 of month 3 becomes "05/03/" plus the
        // year, closes the popover and runs the optional callback.
        cal.OnDaySelected += (_, _) =>
        {
            var d = cal.GetDate();
            e.SetText($"{d.GetDayOfMonth():00}/{d.GetMonth():00}/{d.GetYear()}");
            pop.Popdown();
            picked?.Invoke();
        };
        var box = Box.New(Orientation.Horizontal, 6);
        box.Append(e);
        box.Append(btn);
        return (box, e);
    }

    // campo de texto com sugestões num popover por baixo, filtradas pelo que se escreve
    private static (Widget, Entry) Combo(string placeholder, string value, IReadOnlyList<string> suggestions, Action<string>? chosen = null)
    {
        // Text entry with a popover of matching suggestions under it.
        var e = ActivityAUi.Field(placeholder, value);
        e.Hexpand = true;
        var list = Box.New(Orientation.Vertical, 0);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetMaxContentHeight(240);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetChild(list);
        var pop = Gtk.Popover.New();
        pop.SetChild(scroll);
        pop.SetAutohide(true);
        pop.SetHasArrow(false);
        pop.SetPosition(PositionType.Bottom);
        // The popover is parented to the entry by hand, so it is unparented again when the entry
        // is unrealized.
        pop.SetParent(e);
        var box = Box.New(Orientation.Horizontal, 0);
        box.Hexpand = true;
        box.Append(e);
        // Set while a suggestion is written into the entry, so that change does not reopen the
        // list.
        var filling = false;
        void Fill()
        {
            Clear(list);
            var q = e.GetText().Trim();
            // Case-insensitive substring match under the current culture; an exact match is left
            // out and at most 12 are shown, so an empty query lists the first 12.
            var src = suggestions.Where(s => q.Length == 0 || s.Contains(q, StringComparison.CurrentCultureIgnoreCase)).Where(s => s != q).Take(12).ToList();
            foreach (var s in src)
            {
                var b = Gtk.Button.NewWithLabel(s);
                b.AddCssClass("flat");
                // Choosing a suggestion writes it, moves the cursor to the end, closes the popover
                // and passes the choice to the optional callback.
                b.OnClicked += (_, _) => { filling = true; e.SetText(s); e.SetPosition(-1); filling = false; pop.Popdown(); chosen?.Invoke(s); };
                list.Append(b);
            }
            // An empty match list closes the popover instead of showing an empty one.
            if (src.Count > 0) pop.Popup(); else pop.Popdown();
        }
        // Only typing in the focused entry refreshes the list, so text set by code does not pop it
        // open.
        e.OnChanged += (_, _) => { if (!filling && e.HasFocus) Fill(); };
        var focus = Gtk.EventControllerFocus.New();
        // Focusing the entry lists suggestions for whatever text it already holds.
        focus.OnEnter += (_, _) => Fill();
        e.AddController(focus);
        // Detaches the hand-parented popover so it does not outlive the entry.
        e.OnUnrealize += (_, _) => pop.Unparent();
        return (box, e);
    }

    // ---------- editar campo: ✓ e Enter gravam; ✗ e Esc descartam ----------
    // Linhas da ficha que a edição pode substituir, com o respectivo lápis.
    private readonly Dictionary<string, (Gtk.Box Host, Gtk.Button? Pen)> _fieldRows = [];
    // O conteúdo do avatar, reposto quando a foto chega.
    private Gtk.Box _avatarHost = Gtk.Box.New(Orientation.Horizontal, 0);

    /// <summary>
    /// Swaps one field row for an editor of the kind mapped in Kind; it does nothing for a key with
    /// no registered row.
    /// </summary>
    private void EditField(string key)
    {
        if (!_fieldRows.TryGetValue(key, out var row)) return;
        var kind = Kind.GetValueOrDefault(key, "text");
        // Birthday keeps its first 10 characters, and a shorter or missing value becomes "".
        var value = key == "birthday"
            ? ((_l.Birthday ?? "") is { Length: >= 10 } bd ? bd[..10] : "")
            : _l.Get(key);
        // Each editor kind sets read to build the PUT body and focus to place the cursor.
        Func<JsonObject> read = () => new JsonObject();
        Action focus = () => { };
        var before = "";
        var saving = false;
        Widget control;
        var (ok, no) = OkNo();
        // Restores the read-only value and shows the pen again.
        void NormalFieldRow()
        {
            Clear(row.Host);
            row.Host.Append(Display(key));
            row.Pen?.SetVisible(true);
        }
        // The body built by read is compared as JSON text with the snapshot taken right after the
        // editor was built, so an unchanged field closes without a request.
        async Task CommitAsync()
        {
            if (saving) return;
            var body = read();
            if (body.ToJsonString() == before) { NormalFieldRow(); return; }
            // A blank name is refused with the generic error and the editor stays open.
            if ((key == "name" && string.IsNullOrWhiteSpace(body["name"]?.GetValue<string>()))) { Failed(); return; }
            // saving blocks a second commit from Enter or a selection change while the PUT runs;
            // it is never reset, since PutAsync redraws the card either way.
            saving = true; ok.Sensitive = false;
            await PutAsync(body);
        }
        switch (kind)
        {
            // Dropdown for category, stage or preferred channel, plus a hidden text entry for a
            // typed category.
            case "sel":
                {
                    var opts = Options(key);
                    var dd = ActivityAUi.Select(opts, value);
                    var other = ActivityAUi.Field(ActivityAUi.T("act.lead.type_type"), "");
                    other.SetMaxLength(60);
                    other.SetVisible(false);
                    var opt = Box.New(Orientation.Vertical, 6);
                    opt.Append(dd);
                    opt.Append(other);
                    control = opt;
                    // With "other" chosen and text typed, the typed category is sent; otherwise
                    // the selected value is sent, which may be "other" itself.
                    read = () => key == "category" && ActivityAUi.Value(dd, opts) == "other" && other.GetText().Trim() is { Length: > 0 } ot
                        ? new JsonObject { ["category"] = ot } : new JsonObject { [key] = ActivityAUi.Value(dd, opts) };
                    // Choosing a value saves at once, except "other" for category, which shows the
                    // text entry and waits.
                    dd.OnNotify += async (_, e) =>
                    {
                        if (e.Pspec.GetName() != "selected") return;
                        if (key == "category" && ActivityAUi.Value(dd, opts) == "other") { other.SetVisible(true); other.GrabFocus(); return; }
                        other.SetVisible(false);
                        await CommitAsync();
                    };
                    other.OnActivate += async (_, _) => { await CommitAsync(); };
                    focus = () => dd.GrabFocus();
                    break;
                }
            // Multi-line editor; the text is trimmed on read.
            case "area":
                {
                    var (area, tv) = ActivityAUi.Area(value, 90);
                    area.Hexpand = true;
                    control = area;
                    read = () => new JsonObject { [key] = ActivityAUi.Text(tv).Trim() };
                    focus = () => tv.GrabFocus();
                    break;
                }
            // The stored value is shown as dd/mm/aaaa and converted back with CrmFormat.YmdOfDmy
            // when saved.
            case "date":
                {
                    var dmy = CrmFormat.DmyOfYmd(value);
                    // Picking a day in the calendar commits right away through the callback.
                    var (dateW, de) = DateField(dmy, () => { _ = CommitAsync(); });
                    control = dateW;
                    read = () => new JsonObject { [key] = CrmFormat.YmdOfDmy(de.GetText().Trim()) };
                    de.OnActivate += async (_, _) => { await CommitAsync(); };
                    focus = () => de.GrabFocus();
                    break;
                }
            // Next action text with suggestions, plus separate date and hh:mm entries.
            case "next":
                {
                    var next = Wrap.New();
                    next.SetChildSpacing(6); next.SetLineSpacing(6); next.SetAlign(0);
                    var (nxw, nx) = Combo(ActivityAUi.T("act.lead.f_next"), value, Suggest("next_action"), null);
                    nxw.SetSizeRequest(240, -1);
                    var (ndRaw, nd) = DateField(CrmFormat.Dmy(_l.NextAt), null);
                    // data e hora da próxima acção
                    var nt = ActivityAUi.Field("hh:mm", CrmFormat.Hm(_l.NextAt));
                    nt.SetMaxLength(5);
                    nt.SetSizeRequest(80, -1);
                    next.Append(nxw); next.Append(ndRaw); next.Append(nt);
                    control = next.Widget;
                    // Both next_action and next_at are sent, the latter built by CrmFormat.IsoFrom
                    // from the date and time text.
                    read = () => new JsonObject { ["next_action"] = nx.GetText().Trim(), ["next_at"] = CrmFormat.IsoFrom(nd.GetText().Trim(), nt.GetText().Trim()) };
                    nx.OnActivate += async (_, _) => { await CommitAsync(); };
                    nt.OnActivate += async (_, _) => { await CommitAsync(); };
                    focus = () => nx.GrabFocus();
                    break;
                }
            case "tags":
                {
                    // Splits stored tags on commas, trims them, drops empty ones and de-duplicates
                    // ignoring case: "a, b,,A" gives a and b.
                    var chips = value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    var wrap = Wrap.New();
                    wrap.SetChildSpacing(6); wrap.SetLineSpacing(6); wrap.SetAlign(0);
                    var (tbox, tin) = Combo("", "", Suggest("tags"), null);
                    tbox.SetSizeRequest(160, -1);
                    // Rebuilds the chips, each with a remove button, and puts the input after
                    // them.
                    void Paint()
                    {
                        for (var c = wrap.Widget.GetFirstChild(); c is not null; c = wrap.Widget.GetFirstChild())
                            RemoveFromWrap(wrap, c is FlowBoxChild ? ((FlowBoxChild)c).GetChild() ?? c : c);
                        foreach (var c in chips.ToList())
                        {
                            var chip = Box.New(Orientation.Horizontal, 4);
                            chip.AddCssClass("ory-aa-tagchip");
                            chip.Append(Gtk.Label.New(c));
                            var x = Gtk.Button.NewWithLabel("×");
                            x.AddCssClass("ory-aa-x");
                            x.SetTooltipText("× " + c);
                            x.OnClicked += (_, _) => { chips.Remove(c); Paint(); };
                            chip.Append(x);
                            wrap.Append(chip);
                        }
                        // o campo de escrita fica na mesma wrap, depois das etiquetas
                        var parent = tbox.GetParent();
                        // The input may still sit in another parent, and a GTK widget can have
                        // only one, so it is detached before being appended again.
                        if (parent is not null && parent != wrap.Widget) tbox.Unparent();
                        wrap.Append(tbox);
                    }
                    void AddTag()
                    {
                        // Commas inside the typed text become spaces, so "a,b" becomes one tag "a
                        // b"; empty or case-insensitive duplicate text is not added.
                        var v = tin.GetText().Replace(",", " ").Trim();
                        if (v.Length > 0 && !chips.Contains(v, StringComparer.OrdinalIgnoreCase)) chips.Add(v);
                        tin.SetText("");
                        Paint();
                        tin.GrabFocus();
                    }
                    tin.OnActivate += (_, _) => AddTag();
                    // Typing a trailing comma after real text adds the tag at once.
                    tin.OnChanged += (_, _) => { if (tin.GetText().EndsWith(',') && tin.GetText().Trim(',', ' ').Length > 0) AddTag(); };
                    Paint();
                    control = wrap.Widget;
                    // Text still in the input is added as a tag before the list is joined with ",
                    // ".
                    read = () => { if (tin.GetText().Trim().Length > 0) AddTag(); return new JsonObject { ["tags"] = string.Join(", ", chips) }; };
                    focus = () => tin.GrabFocus();
                    break;
                }
            case "country":
                {
                    // Country names are sorted ignoring case with the culture returned by
                    // CrmFormat.Culture.
                    var names = Telronex.Core.Panel.AiProfileService.Countries.Select(c => c.Name(ActivityAUi.L)).OrderBy(n => n, StringComparer.Create(CrmFormat.Culture(ActivityAUi.L), true)).ToList();
                    var commonCountries = _vals?.GetValueOrDefault("country") ?? [];
                    // Up to five account values come first, and Distinct keeps the first
                    // occurrence, so those names move to the front.
                    var suggestions = commonCountries.Take(5).Concat(names).Distinct().ToList();
                    var (cw, co) = Combo(ActivityAUi.T("act.lead.f_country"), value, suggestions, null);
                    control = cw;
                    read = () => new JsonObject { ["country"] = co.GetText().Trim() };
                    co.OnActivate += async (_, _) => { await CommitAsync(); };
                    focus = () => co.GrabFocus();
                    break;
                }
            case "combo":
                {
                    // Combo kinds get their lists from Suggest.
                    var (cw, cm) = Combo("", value, Suggest(key), null);
                    control = cw;
                    read = () => new JsonObject { [key] = cm.GetText().Trim() };
                    cm.OnActivate += async (_, _) => { await CommitAsync(); };
                    focus = () => cm.GrabFocus();
                    break;
                }
            case "tel":
                {
                    // AccountGtk.PhoneField returns the widget and a value getter; its third
                    // result is not used here.
                    var (pf, get, _) = AccountGtk.PhoneField(value, key, null, "");
                    pf.Hexpand = true;
                    control = pf;
                    read = () => new JsonObject { [key] = get() };
                    // Focus goes to the last child of the phone widget.
                    focus = () => pf.GetLastChild()?.GrabFocus();
                    break;
                }
            default:
                {
                    var e = ActivityAUi.Field("", value);
                    e.Hexpand = true;
                    // Email gets the Email input purpose; the other kinds that reach this branch
                    // are free form.
                    e.SetInputPurpose(kind switch { "tel" => InputPurpose.Phone, "email" => InputPurpose.Email, _ => InputPurpose.FreeForm });
                    control = e;
                    read = () => new JsonObject { [key] = e.GetText().Trim() };
                    e.OnActivate += async (_, _) => { await CommitAsync(); };
                    focus = () => e.GrabFocus();
                    break;
                }
        }
        // só grava quando o valor mudou
        before = read().ToJsonString();
        // The editor and its save and cancel buttons share one box in the row's value host.
        var hostBox = Box.New(Orientation.Horizontal, 6);
        hostBox.Hexpand = true;
        control.Hexpand = true;
        hostBox.Append(control);
        hostBox.Append(ok);
        hostBox.Append(no);
        // The read-only value is replaced by the editor, and the pen is hidden while editing.
        Clear(row.Host);
        row.Host.Append(hostBox);
        row.Pen?.SetVisible(false);
        ok.OnClicked += async (_, _) => { await CommitAsync(); };
        no.OnClicked += (_, _) => NormalFieldRow();
        // Esc anywhere inside the editor box cancels without saving.
        Escape(hostBox, NormalFieldRow);
        focus();
    }

    // ---------- foto ----------
    private async Task LoadPhotoAsync()
    {
        // No stored photo leaves the initial in place; a failed download or undecodable image does
        // too.
        if (string.IsNullOrEmpty(_l.Photo)) return;
        var bytes = await _crm.PhotoAsync(_id, _l.Photo);
        if (bytes is null) return;
        var tex = ActivityAUi.Texture(bytes);
        if (tex is null) return;
        // Only the avatar content is replaced, so the camera button stays on top.
        Clear(_avatarHost);
        var img = Gtk.Picture.NewForPaintable(tex);
        img.SetContentFit(ContentFit.Cover);
        img.SetSizeRequest(56, 56);
        img.SetOverflow(Overflow.Hidden);
        img.AddCssClass("ory-aa-photo");
        _avatarHost.Append(img);
    }

    /// <summary>
    /// Picks one file, reads it, checks the size, uploads it, then reloads the avatar from the
    /// server.
    /// </summary>
    private async Task PickPhotoAsync(Widget from)
    {
        var paths = await ActivityAUi.PickAsync(from, false, true);
        if (paths.Count == 0) return;
        byte[] bytes;
        // Read errors of these two kinds are logged and shown as the generic error; other
        // exceptions are not caught here.
        try { bytes = await File.ReadAllBytesAsync(paths[0]); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("lead photo read: " + e.Message);
            Failed();
            return;
        }
        // 8 × 1024 × 1024 = 8,388,608 bytes; anything larger is refused before uploading.
        if (bytes.Length > 8_388_608) { Failed(); return; } // limite de 8 MB
        var name = await _crm.UploadPhotoAsync(_id, bytes, Path.GetFileName(paths[0]), Attachments.MimeOf(paths[0]));
        // The upload returns the stored name, which goes into a copy of _l so LoadPhotoAsync can
        // fetch it; null means failure.
        if (name is not null) { _l = _l with { Photo = name }; Saved(); await LoadPhotoAsync(); } else Failed();
    }

    // secção «Contacto por IA» — regra do número do contacto, ou só email quando não há telefone
    private readonly Box _ruleBox = Box.New(Orientation.Vertical, 0);
    /// <summary>
    /// Id of the record on the card; set by ShowCardAsync and used by every card request.
    /// </summary>
    private long _id;
    /// <summary>
    /// Rule found for the current number, or null when there is none; passed back to SaveRuleAsync.
    /// </summary>
    private BrainRule? _rule;
    /// <summary>
    /// Redraws the AI contact section with a new body inside the persistent box.
    /// </summary>
    private void SetRuleBox(Widget body)
    {
        Clear(_ruleBox);
        _ruleBox.Append(ActivityAUi.Section(new FaIcon("\uF544", "solid"), ActivityAUi.T("act.lead.contact_ai"), body));
    }

    /// <summary>
    /// Builds the AI contact section from the rule for the record's number, or from email settings
    /// when there is no usable number.
    /// </summary>
    private async Task LoadRuleAsync()
    {
        // Number choice order: the rule key captured by Clean, then WhatsApp, then phone.
        var num = _keyPhone.Length > 0 ? _keyPhone : (_l.WhatsApp is { Length: > 0 } wn ? wn : _l.Phone);
        var digits = CrmFormat.Digits(num);
        var body = Box.New(Orientation.Vertical, 10);
        // Fewer than 7 digits counts as no phone: "12 345" has 5 digits and takes this branch.
        if (digits.Length < 7)
        {
            // sem telefone, a IA contacta por email
            if ((_l.Email ?? "").Contains('@'))
            {
                var onE = Gtk.CheckButton.NewWithLabel(ActivityAUi.T("act.lead.contact_ai_on"));
                // The checkbox starts checked unless the record has AI turned off.
                onE.SetActive(!_l.AiOff); onE.AddCssClass("ory-aa-bold");
                var (instr, tv) = ActivityAUi.Area(_l.AiInstructions ?? "", 90, ActivityAUi.T("act.lead.contact_instr_ph"));
                body.Append(onE);
                body.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.contact_instr"), "ory-aa-muted-s"));
                body.Append(instr);
                body.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.only_email"), "ory-aa-muted-s", true));
                var save = ActivityAUi.Btn(ActivityAUi.T("act.lead.save"), "\uF0C7", "ghost", false, false);
                save.SetHalign(Align.End);
                save.OnClicked += async (_, _) =>
                {
                    try {
                        // Email-only settings are saved on the record itself as ai_instructions
                        // and ai_off, the inverse of the checkbox.
                        await _crm.UpdateLeadAsync(_id, new JsonObject { ["ai_instructions"] = ActivityAUi.Text(tv), ["ai_off"] = !onE.Active });
                        Toast(ActivityAUi.T("act.lead.contact_ai_saved") + " ✓");
                    } catch (ApiException e) { Failed(e); }
                };
                body.Append(save);
            }
            else
            {
                body.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.no_phone"), "ory-aa-muted", true));
                var add = ActivityAUi.Btn(ActivityAUi.T("act.lead.add_phone"), "\uF095", "ghost", false, false);
                // Without phone or email, this button opens the phone editor on the card.
                add.SetHalign(Align.Start); add.OnClicked += (_, _) => EditField("phone");
                body.Append(add);
            }
        }
        else
        {
            // A failed lookup is logged and hides the whole section instead of showing an error.
            try { _rule = await _crm.RuleOfAsync(digits); }
            catch (ApiException e) { Console.Error.WriteLine("rule: " + e.Message); _ruleBox.Visible = false; return; }
            var on = Gtk.CheckButton.New();
            var lab = Box.New(Orientation.Vertical, 0);
            lab.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.contact_ai_on"), "ory-aa-bold", true));
            lab.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.contact_ai_hint"), "ory-aa-muted-s", true));
            on.SetChild(lab);
            // With a rule, AI is on unless AiEnabled is false, so a null value counts as on;
            // without a rule, the record's AiOff decides.
            on.Active = _rule is not null ? _rule.AiEnabled != false : !_l.AiOff;
            // Instructions come from the rule; a rule with none gives "", and with no rule the
            // record's own instructions are used.
            var (instr, tv) = ActivityAUi.Area(_rule?.Instructions ?? (_rule is not null ? "" : _l.AiInstructions ?? ""), 90, ActivityAUi.T("act.lead.contact_instr_ph"));
            body.Append(on);
            body.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.contact_instr"), "ory-aa-muted-s"));
            body.Append(instr);
            var save = ActivityAUi.Btn(ActivityAUi.T("act.lead.save"), "\uF0C7", "ghost", false, false);
            save.SetHalign(Align.End);
            save.OnClicked += async (_, _) =>
            {
                // Keeps the previous rule when the save returns null.
                try { _rule = await _crm.SaveRuleAsync(_rule, digits, _l.Name, on.Active, ActivityAUi.Text(tv)) ?? _rule; Toast(ActivityAUi.T("act.lead.contact_ai_saved") + " ✓"); }
                catch (ApiException e) { Failed(e); }
            };
            body.Append(save);
        }
        SetRuleBox(body);
    }

    // ---------- memória do contacto ----------
    private Gtk.TextView _mem = Gtk.TextView.New();
    /// <summary>
    /// Shows when the memory was last updated or saved; reused across redraws, so it is detached
    /// before reuse.
    /// </summary>
    private readonly Label _memAt = ActivityAUi.Label("", "ory-aa-muted-s");
    /// <summary>
    /// Set by any change to the buffer, so a late load does not overwrite text typed in the
    /// meantime.
    /// </summary>
    private bool _memDirty;

    // o carregamento da memória não apaga o que já se escreveu
    private Widget MemoryBox()
    {
        // Builds a new text view on each card draw and resets the dirty flag for it.
        var body = Box.New(Orientation.Vertical, 8);
        body.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.mem_sub"), "ory-aa-muted", true));
        var (area, tv) = ActivityAUi.Area("", 150, ActivityAUi.T("act.lead.mem_empty"));
        _mem = tv;
        _memDirty = false;
        tv.GetBuffer().OnChanged += (_, _) => _memDirty = true;
        body.Append(area);
        var row = Box.New(Orientation.Horizontal, 10);
        var save = ActivityAUi.Btn(ActivityAUi.T("act.lead.mem_save"), "\uF0C7", "primary", true, false);
        save.OnClicked += async (_, _) =>
        {
            try
            {
                // Saves the typed memory and shows the text the server sends back.
                var memory = await _crm.SaveMemoryAsync(_id, ActivityAUi.Text(_mem));
                _mem.GetBuffer().SetText(memory.Memory ?? "", -1);
                // SetText fires the buffer's changed signal, which sets the flag, so it is cleared
                // afterwards.
                _memDirty = false;
                _memAt.SetText(ActivityAUi.T("act.lead.mem_saved"));
                Toast(ActivityAUi.T("act.lead.mem_saved"));
            }
            catch (ApiException e) { Failed(e); }
        };
        row.Append(save);
        _memAt.Valign = Align.Center;
        // The label still belongs to the previous card's row, so it is detached before this row
        // takes it.
        _memAt.Unparent();
        row.Append(_memAt);
        body.Append(row);
        return ActivityAUi.Section(new FaIcon("\uF5DC", "solid"), ActivityAUi.T("act.lead.mem_t"), body);
    }

    /// <summary>
    /// Fills the memory unless the user has already typed; errors are only logged.
    /// </summary>
    private async Task LoadMemoryAsync()
    {
        try
        {
            var memory = await _crm.MemoryAsync(_id);
            if (!_memDirty)
            {
                _mem.GetBuffer().SetText(memory.Memory ?? "", -1);
                // Cleared again because SetText just fired the changed handler.
                _memDirty = false;
            }
            // The update date is shown only when the server sends one.
            if (!string.IsNullOrEmpty(memory.UpdatedAt))
                _memAt.SetText(ActivityAUi.T("act.lead.mem_upd").Replace("{d}", CrmFormat.Dmy(memory.UpdatedAt)));
        }
        catch (ApiException e) { Console.Error.WriteLine("memory: " + e.Message); }
    }

    /// <summary>
    /// Vertical stack of shortcut buttons; the helper makes each one full width with its content
    /// aligned to the start.
    /// </summary>
    private Widget QuickActions()
    {
        var stack = Box.New(Orientation.Vertical, 6);
        Gtk.Button Add(Gtk.Button b) { b.SetHexpand(true); if (b.GetChild() is Gtk.Box sb) sb.Halign = Align.Start; stack.Append(b); return b; }
        if (_l.HasConversation)
        {
            Add(ActivityAUi.Btn(ActivityAUi.T("act.lead.open_conversation"), "\uF086", "ghost", true, false)).OnClicked += (_, _) =>
                OpenConversation(_l.ConversationKey ?? _l.SessionKey ?? "");
            // Enrich reloads the whole card before reporting how many fields were filled, and is
            // offered only with a conversation.
            Add(ActivityAUi.Btn(ActivityAUi.T("act.lead.enrich"), "\uE2CA", "ghost", false, false)).OnClicked += async (_, _) =>
            {
                try { var n = await _crm.EnrichAsync(_id); await ShowCardAsync(_id, false); Toast(ActivityAUi.T("act.lead.ai_filled").Replace("{n}", n.ToString(CultureInfo.InvariantCulture))); }
                catch (ApiException e) { Failed(e); }
            };
        }
        // Each shortcut opens a create route with the lead id in the query, for example
        // "/activity/tasks/new?lead=42".
        Add(ActivityAUi.Btn(ActivityAUi.T("act.lead.add_task"), "\uF0AE", "ghost", false, false)).OnClicked += (_, _) => _openPage("activity", $"/activity/tasks/new?lead={_id}");
        Add(ActivityAUi.Btn(ActivityAUi.T("act.lead.add_meeting"), "\uF590", "ghost", false, false)).OnClicked += (_, _) => _openPage("reunioes", $"/reunioes?new=1&lead={_id}");
        Add(ActivityAUi.Btn(ActivityAUi.T("act.lead.add_booking"), "\uF274", "ghost", false, false)).OnClicked += (_, _) => _openPage("activity", $"/activity/agenda/bookings/new?lead={_id}");
        Add(ActivityAUi.Btn(ActivityAUi.T("act.lead.add_sale"), "\uF81D", "ghost", false, false)).OnClicked += (_, _) => _openPage("activity", $"/activity/sales/new?lead={_id}");
        // WhatsApp falls back to the phone, the same way as the field display.
        var wa = _l.WhatsApp is { Length: > 0 } wnn ? wnn : _l.Phone;
        if (wa is { Length: > 0 } ph)
        {
            var wab = Add(ActivityAUi.Btn("WhatsApp", "\uF232", "ok", false, true));
            wab.OnClicked += (_, _) => ActivityAUi.Launch(wab, "https://wa.me/" + CrmFormat.Digits(ph));
        }
        return ActivityAUi.Section(new FaIcon("\uF0E7", "solid"), ActivityAUi.T("act.lead.quick"), stack);
    }

    // uma secção do painel da direita: tarefas, reuniões, reservas ou vendas do contacto
    private static Widget Block(string title, FaIcon icon, List<(string, string, Widget?, Action)> items)
    {
        // An empty list shows a single dash but keeps the count badge, which reads "0".
        var b = Box.New(Orientation.Vertical, 0);
        if (items.Count == 0) b.Append(ActivityAUi.Label("-", "ory-aa-dash"));
        for (var i = 0; i < items.Count; i++)
        {
            var (t, d, extra, open) = items[i];
            // título e etiqueta à esquerda, data ou valor à direita
            var row = Box.New(Orientation.Horizontal, 10);
            var left = Box.New(Orientation.Horizontal, 6);
            left.Hexpand = true;
            var name = ActivityAUi.Label(t, "ory-aa-hist", true);
            name.SetMaxWidthChars(26);
            left.Append(name);
            if (extra is not null) left.Append(extra);
            row.Append(left);
            var meta = ActivityAUi.Label(d, "ory-aa-muted-s");
            meta.SetXalign(1);
            row.Append(meta);
            var wrap = Button.New();
            wrap.SetChild(row);
            wrap.AddCssClass("ory-aa-histrow");
            // Every row except the last gets the "line" class.
            if (i < items.Count - 1) wrap.AddCssClass("line");
            wrap.OnClicked += (_, _) => open();
            b.Append(wrap);
        }
        return ActivityAUi.Section(icon, title, b, items.Count.ToString(CultureInfo.InvariantCulture));
    }

    // ---------- novo contacto — rascunho local até criar ----------
    private readonly Dictionary<string, string> _new = [];
    /// <summary>
    /// Value hosts of the draft form by field key, so edits and AI fill can redraw single values.
    /// </summary>
    private readonly Dictionary<string, Box> _newValues = [];
    /// <summary>
    /// Photo picked for AI fill, as a JPEG data URL; null when none is set.
    /// </summary>
    private string? _aiImage = null;
    /// <summary>
    /// Fields of the draft form by group; a label starting with "act." goes through ActivityAUi.T,
    /// and any other label is shown as written.
    /// </summary>
    private static readonly (string Icon, string T, (string K, string L)[] F)[] NewGroups =
    [
        ("\uF2C2", "act.lead.fs_identity", [("name", "act.lead.f_name"), ("company", "act.lead.f_company"), ("role", "act.lead.f_role")]),
        ("\uF2B9", "act.lead.fs_contacts", [("phone", "act.lead.f_phone"), ("whatsapp", "WhatsApp"), ("email", "Email")]),
        ("\uF0B1", "act.lead.fs_commercial", [("interest", "act.lead.f_interest"), ("notes", "act.lead.f_notes")]),
    ];
    /// <summary>
    /// Starts a fresh draft with stage "client" in clients mode or "new" otherwise, and source
    /// "manual", then opens the name editor.
    /// </summary>
    private void ShowNew()
    {
        _new.Clear();
        _new["stage"] = _clients ? "client" : "new";
        _new["source"] = "manual";
        _aiImage = null;
        DrawNew();
        EditNew("name");
    }

    // rótulos que são chaves de tradução passam por T; os restantes ficam como estão
    private static string Lbl(string k) => k.StartsWith("act.", StringComparison.Ordinal) ? ActivityAUi.T(k) : k;

    /// <summary>
    /// Draws the draft page: the AI box on the left and the grouped draft fields on the right.
    /// </summary>
    private void DrawNew()
    {
        var (root, col) = ActivityAUi.Page();
        _toasts = root;
        var back = ActivityAUi.Btn(ActivityAUi.T("act.lead.back"), "\uF060", "ghost", false, false);
        back.OnClicked += (_, _) => _openPage("activity", $"/activity/{BackSec}");
        var create = ActivityAUi.Btn(ActivityAUi.T("act.lead.create"), "\uF067", "primary", false, false);
        create.OnClicked += async (_, _) => await CreateAsync();
        col.Append(ActivityAUi.Head(_contacts ? "\uF2B9" : "\uF234",
            ActivityAUi.T(_clients ? "act.lead.add_client" : (_contacts ? "act.lead.add_contact" : "act.lead.add_lead")), null, back, create));
        // à esquerda o preenchimento por IA a partir de foto/texto/voz
        var body = Box.New(Orientation.Horizontal, 14);
        var ai = AiBox();
        ai.SetSizeRequest(340, -1);
        ai.Valign = Align.Start;
        body.Append(ai);
        var right = Box.New(Orientation.Vertical, 12);
        right.Hexpand = true;
        // Hosts are registered again on every draw, so EditNew and AI fill reach the current
        // widgets.
        _newValues.Clear();
        foreach (var (ico, tKey, fs) in NewGroups)
        {
            var rows = Box.New(Orientation.Vertical, 0);
            foreach (var (k, lbl) in fs)
            {
                var row = Box.New(Orientation.Horizontal, 12);
                row.AddCssClass("ory-aa-frow");
                // The name label gets " *" because CreateAsync refuses a draft without a name.
                var key = ActivityAUi.Label(Lbl(lbl) + (k == "name" ? " *" : ""), "ory-aa-flabel", true); key.SetSizeRequest(150, -1);
                row.Append(key);
                var host = Box.New(Orientation.Horizontal, 0); host.Hexpand = true;
                host.Append(NewDisplay(k));
                row.Append(host);
                var pen = Pen(); pen.OnClicked += (_, _) => EditNew(k); row.Append(pen);
                _newValues[k] = host;
                rows.Append(row);
            }
            right.Append(ActivityAUi.Section(new FaIcon(ico, "solid"), ActivityAUi.T(tKey), rows, null));
        }
        body.Append(right);
        col.Append(body);
        Show(root, "new");
    }

    /// <summary>
    /// A missing or empty draft value shows as a dash.
    /// </summary>
    private Widget NewDisplay(string key)
    {
        if (!_new.TryGetValue(key, out var v) || v.Length <= 0) return ActivityAUi.Dash();
        return Plain(v);
    }

    /// <summary>
    /// Edits one draft value in place: a text area for notes, the phone widget for phone and
    /// WhatsApp, and an entry for the rest.
    /// </summary>
    private void EditNew(string key)
    {
        // telefone e WhatsApp usam o campo de telefone com indicativo; notas, área de texto; o resto, uma linha.
        if (!_newValues.TryGetValue(key, out var host)) return;
        var ta = key == "notes";
        var (ok, no) = OkNo();
        var row = Box.New(Orientation.Horizontal, 6);
        row.Hexpand = true;
        Func<string> read;
        Widget control;
        if (ta)
        {
            var (area, tv) = ActivityAUi.Area(_new.GetValueOrDefault(key, ""), 90);
            area.Hexpand = true;
            row.Append(area);
            read = () => ActivityAUi.Text(tv);
            control = tv;
        }
        else if (key is "phone" or "whatsapp")
        {
            var (pf, get, _) = AccountGtk.PhoneField(_new.GetValueOrDefault(key, ""), key, null, "");
            pf.Hexpand = true;
            row.Append(pf);
            read = get;
            // o foco vai para o número
            control = pf.GetLastChild() ?? pf;
        }
        else
        {
            var e = ActivityAUi.Field("", _new.GetValueOrDefault(key, ""));
            e.Hexpand = true;
            row.Append(e);
            read = e.GetText;
            // Enter grava a linha (equivalente ao ✓)
            e.OnActivate += (_, _) => FinishNew();
            control = e;
        }
        row.Append(ok);
        row.Append(no);
        void FinishNew()
        {
            // Stores the trimmed value even when empty; CreateAsync leaves empty values out.
            _new[key] = read().Trim();
            Clear(host);
            host.Append(NewDisplay(key));
        }
        Clear(host);
        host.Append(row);
        ok.OnClicked += (_, _) => FinishNew();
        // Cancel and Esc restore the display without touching the draft.
        no.OnClicked += (_, _) => { Clear(host); host.Append(NewDisplay(key)); };
        Escape(row, () => { Clear(host); host.Append(NewDisplay(key)); });
        // For phone fields this focuses the number input or, failing that, the whole phone widget.
        control.GrabFocus();
    }

    /// <summary>
    /// Refuses a draft without a name, reopening that editor with a toast; otherwise it sends the
    /// non-empty draft values.
    /// </summary>
    private async Task CreateAsync()
    {
        if ((_new.GetValueOrDefault("name", "")).Length == 0)
        { Toast(ActivityAUi.T("act.lead.need").Replace("{f}", ActivityAUi.T("act.lead.f_name"))); EditNew("name"); return; }
        var b = new JsonObject();
        // Only non-empty values are sent, so stage and source always go along with whatever the
        // user filled in.
        foreach (var (k, v) in _new.Where(x => x.Value.Length > 0)) b[k] = v;
        try
        {
            var l = await _crm.CreateLeadAsync(b);
            Saved();
            // Opens the new record's card under the section of the current mode.
            _openPage("activity", $"/activity/{BackSec}/{l.Id}");
        }
        catch (ApiException e) { Failed(e); }
    }

    // preencher a partir de foto/texto/voz
    private Gtk.Box AiBox()
    {
        // AI fill panel: free text, dictation, an optional photo, and a fill button.
        var b = Box.New(Orientation.Vertical, 8);
        b.AddCssClass("ory-aa-ai");
        var head = Box.New(Orientation.Horizontal, 8);
        head.Append(ActivityAUi.AiPhoto(30));
        head.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.ai_title"), "ory-aa-bold", true));
        b.Append(head);
        b.Append(ActivityAUi.Label(ActivityAUi.T("act.lead.ai_hint"), "ory-aa-muted-s", true));
        var (area, text) = ActivityAUi.Area("", 70, ActivityAUi.T("act.lead.ai_ph"));
        b.Append(area);
        var act = Wrap.New();
        act.SetChildSpacing(8);
        act.SetLineSpacing(8);
        act.SetAlign(0);
        var voice = ActivityAUi.Btn(ActivityAUi.T("aix.crm.record"), "\uF130", "ghost", false, false);
        // Dictation sends the recorded audio to the transcription call and adds the result after
        // any existing text, separated by a space.
        new DictateButton(voice, ActivityAUi.T("aix.crm.record"), ActivityAUi.T("aix.crm.stop"), ActivityAUi.T("aix.crm.tr"),
            ActivityAUi.T("aix.fld.micerr"), ActivityAUi.T("aix.fld.trerr"),
            wav => Telronex.Core.Voice.Dictation.TranscribeAsync(Services.Api, wav),
            said => { var had = ActivityAUi.Text(text); text.GetBuffer().SetText(had.Length > 0 ? had + " " + said : said, -1); },
            msg => Toast(msg));
        act.Append(voice);
        var photo = ActivityAUi.Btn(ActivityAUi.T("act.lead.ai_photo"), "\uF030", "ghost", false, false);
        photo.SetTooltipText(ActivityAUi.T("act.lead.ai_photo_hint")); var prev = Box.New(Orientation.Horizontal, 4);
        GObject.SignalHandler<Button>? rm = null;
        photo.OnClicked += async (_, _) =>
        {
            var paths = await ActivityAUi.PickAsync(photo, false, true);
            if (paths.Count == 0) return;
            // ActivityAUi.Shrink is called with 1600 and returns JPEG bytes, or null, in which
            // case nothing changes; the bytes become a base64 data URL.
            if (ActivityAUi.Shrink(paths[0], 1600) is { } jpg)
            {
                _aiImage = "data:image/jpeg;base64," + Convert.ToBase64String(jpg);
                Clear(prev);
                var tex = ActivityAUi.Texture(jpg);
                if (tex is not null)
                {
                    var t = Picture.NewForPaintable(tex);
                    t.SetSizeRequest(44, 34);
                    t.SetContentFit(ContentFit.Cover);
                    prev.Append(t);
                }
                var x = Button.NewWithLabel("×");
                x.AddCssClass("ory-aa-act");
                // One remove handler is created and reused for every × button, and it clears both
                // the image and the preview.
                rm ??= (_, _) => { _aiImage = null; Clear(prev); };
                x.OnClicked += rm;
                prev.Append(x);
            }
        };
        act.Append(photo);
        act.Append(prev);
        var go = ActivityAUi.Btn(ActivityAUi.T("act.lead.ai_fill"), "\uE2CA", "primary", false, false);
        go.OnClicked += async (_, _) =>
        {
            var raw = ActivityAUi.Text(text).Trim();
            // With no text and no image there is nothing to send.
            if (raw.Length == 0 && _aiImage is null) return;
            // Disabled during the request and enabled again after success or an ApiException.
            go.Sensitive = false;
            try
            {
                // os valores já escritos vão com o pedido
                var cur = NewGroups.SelectMany(g => g.F).ToDictionary(f => f.K, f => _new.GetValueOrDefault(f.K, ""));
                var got = await _crm.AiFillAsync("lead", raw, ActivityAUi.L, cur, _aiImage);
                var n = 0;
                foreach (var (k, v) in got)
                    if (cur.ContainsKey(k)) { _new[k] = v; if (_newValues.TryGetValue(k, out var hostValue)) { Clear(hostValue); hostValue.Append(NewDisplay(k)); } n++; }
                if (n > 0) Toast(ActivityAUi.T("act.lead.ai_filled").Replace("{n}", n.ToString(CultureInfo.InvariantCulture)));
            }
            catch (ApiException e) { Failed(e); }
            go.Sensitive = true;
        };
        act.Append(go);
        // Static cost badge with a tooltip, shown beside the fill button.
        var cost = Box.New(Orientation.Horizontal, 4);
        var coin = Ui.Fa("\uF0E7", 11);
        coin.AddCssClass("ory-accent");
        cost.Append(coin);
        cost.Append(ActivityAUi.Label("1", "ory-aa-muted"));
        cost.SetTooltipText(ActivityAUi.T("act.lead.ai_cost"));
        cost.Valign = Align.Center;
        act.Append(cost);
        b.Append(act.Widget);
        return b;
    }
}
