/*
 * Shows saved lists as a searchable column of summaries beside a detail card for the selected
 * list. Open takes an optional id from after '#' in the path and starts LoadAsync, which fetches
 * all summaries into _all, redraws the left column and may open one list. Clicking a row calls
 * OpenAsync, which sets _cur, redraws to highlight that row, fetches the full list and renders
 * either its text or a table, with CSV and copy buttons. _all and _cur are shared by the load,
 * draw and open paths; _cur also lets a late fetch for an older selection be discarded.
 */
using Gtk;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Lists;
using Telronex.Desk;
using GLib;

namespace Telronex.Desk.Views;

/// <summary>
/// Panel page **Lists** — list + detail with type badge, metadata, CSV and copy.
/// </summary>
internal sealed class ListsPage : IPanelPage
{
    // --- locale -------------------------------------------------------------
    private static string K(string key) => BrainUi.T("col." + key);

    /// <summary>Translated list kind, with a fallback to the raw value.</summary>
    private static string Kind(string k) =>
        Strings.Has(TelronexApp.Lang, "col.kind_" + k) ? K("kind_" + k) : k;

    public Widget Widget => _root;

    private static System.Globalization.CultureInfo Culture => TelronexApp.Lang.Culture;

    private readonly ListsService _svc = new(Services.Api);
    /// <summary>
    /// _list holds one button per shown summary and _view holds the detail card; both are cleared
    /// and refilled on every redraw.
    /// </summary>
    private readonly Box _list = BrainUi.VBox(6), _view = BrainUi.VBox(10);
    private readonly Label _count = Ui.Label("", "ory-b-muted");
    private readonly SearchEntry _search = SearchEntry.New();
    private readonly ScrolledWindow _root = ScrolledWindow.New();

    /// <summary>
    /// Last fetched summaries, replaced as a whole on each load and emptied when the fetch fails.
    /// </summary>
    private List<ListSummary> _all = new();
    /// <summary>
    /// Id of the selected list, null until one is opened; it drives the row highlight and the
    /// stale-result check in OpenAsync.
    /// </summary>
    private string? _cur;

    public ListsPage(Action<string, string> openPage)
    {
        var col = BrainUi.VBox(14);
        col.SetMarginTop(26); col.SetMarginBottom(40); col.SetMarginStart(30); col.SetMarginEnd(26);

        var head = BrainUi.HBox(8);
        head.Append(BrainUi.PageHead("\uf0ae", K("title"), ""));
        _count.SetValign(Align.End);
        head.Append(_count);
        col.Append(head);

        var sub = Ui.Label(K("sub"), "ory-b-muted", true);
        sub.SetXalign(0);
        col.Append(sub);

        var columns = BrainUi.HBox(18);
        var left = BrainUi.VBox(10);
        left.SetSizeRequest(320, -1);
        _search.SetPlaceholderText(K("search_ph"));
        // Searching refilters the cached _all and makes no new fetch.
        _search.OnSearchChanged += (_, _) => DrawList();
        left.Append(_search);
        left.Append(_list);
        columns.Append(left);

        var right = BrainUi.VBox(0);
        right.AddCssClass("ory-rich-card");
        right.SetHexpand(true);
        right.SetValign(Align.Start);
        _view.SetMarginTop(18); _view.SetMarginBottom(20);
        _view.SetMarginStart(20); _view.SetMarginEnd(20);
        right.Append(_view);
        columns.Append(right);
        col.Append(columns);

        // Horizontal scrolling is off so the columns follow the window width; vertical scrolling
        // appears only when needed.
        _root.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _root.SetChild(col);
    }

    public void Open(string path)
    {
        // For "lists#col_42" this yields "col_42", for "lists" null, and for "lists#" an empty
        // string.
        var i = (path ?? "").Contains('#') ? path![(path.IndexOf('#') + 1)..] : null;
        // Only a non-empty fragment starting with "col_" is passed on. The task is discarded, so
        // only the ApiException catches inside LoadAsync and OpenAsync keep API failures from
        // going unobserved.
        _ = LoadAsync(i is { Length: > 0 } && i.StartsWith("col_", StringComparison.Ordinal) ? i : null);
    }

    private async Task LoadAsync(string? open)
    {
        try
        {
            _all = await _svc.AllAsync();
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("lists: " + ex.Message);
            // Falling back to an empty list shows the empty-state message instead of stale rows.
            _all = new();
        }
        // The count label stays blank when there are no lists.
        _count.SetText(_all.Count > 0 ? _all.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        DrawList();
        // With no id requested, an existing selection keeps its detail; only a page with nothing
        // selected shows the pick prompt.
        if (open is not null) await OpenAsync(open);
        else if (_cur is null)
        {
            BrainUi.Clear(_view);
            _view.Append(BrainUi.Muted(K("pick")));
        }
    }

    private void DrawList()
    {
        BrainUi.Clear(_list);
        var shown = ListsService.Filter(_all, _search.GetText(), Kind).ToList();
        if (shown.Count == 0)
        {
            // Tells "no lists at all" apart from "search matched nothing".
            _list.Append(BrainUi.Muted(_all.Count > 0 ? K("none_match") : K("none")));
            return;
        }
        foreach (var l in shown)
        {
            var content = BrainUi.VBox(4);
            var title = Ui.Label(l.Title.Length > 0 ? l.Title : K("untitled"), "ory-rich-title", true);
            title.SetXalign(0);
            content.Append(title);
            var meta = BrainUi.HBox(8);
            meta.Append(Ui.Label(Kind(l.Kind), "ory-tk-badge"));
            meta.Append(Ui.Label($"{l.Count} {K("items")}", "ory-b-muted"));
            meta.Append(Ui.Label(ListsService.When(l.CreatedAt, Culture), "ory-b-muted2"));
            content.Append(meta);

            var row = Button.New();
            row.SetChild(content);
            row.AddCssClass("ory-tk-item");
            if (l.Id == _cur) row.AddCssClass("ory-list-on");
            // Copied into a local so each click handler opens its own row's id.
            var id = l.Id;
            row.OnClicked += async (_, _) => await OpenAsync(id);
            _list.Append(row);
        }
    }

    private async Task OpenAsync(string id)
    {
        // _cur is set and the list redrawn before the await, so the highlight and the "…"
        // placeholder appear at once.
        _cur = id;
        DrawList();
        BrainUi.Clear(_view);
        _view.Append(BrainUi.Muted("…"));

        ListFull l;
        try
        {
            l = await _svc.OneAsync(id);
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine("list " + id + ": " + ex.Message);
            BrainUi.Clear(_view);
            _view.Append(BrainUi.Muted(K("load_failed")));
            return;
        }
        // If another row was clicked while this fetch ran, _cur has moved on and this older result
        // is dropped.
        if (_cur != id) return;

        BrainUi.Clear(_view);
        var title = Ui.Label(l.Title.Length > 0 ? l.Title : K("untitled"), "ory-tk-title", true);
        title.SetXalign(0);
        _view.Append(title);
        var meta = Ui.Label($"{Kind(l.Kind)} · {l.Count} {K("items")} · {ListsService.When(l.CreatedAt, Culture)}", "ory-b-muted");
        meta.SetXalign(0);
        _view.Append(meta);

        var actions = BrainUi.HBox(8);
        if (!string.IsNullOrEmpty(l.CsvUrl))
        {
            var csvbtn = Button.NewWithLabel("CSV");
            csvbtn.AddCssClass("suggested-action");
            csvbtn.OnClicked += (_, _) =>
                Ui.OpenUri(new System.Uri(TelronexApi.BaseUri, l.CsvUrl!).ToString());
            actions.Append(csvbtn);
        }
        var copy = Button.NewWithLabel(K("copy"));
        copy.OnClicked += (_, _) =>
        {
            copy.GetClipboard().SetText(l.CopyText());
            // The label stays "copied" until the detail card is rebuilt.
            copy.SetLabel(K("copied"));
        };
        actions.Append(copy);
        _view.Append(actions);

        // Text lists show only a selectable body and skip the table.
        if (l.Kind == "text")
        {
            var body = Ui.Label(l.Text ?? "", "ory-tk-body", true);
            body.SetXalign(0);
            body.SetSelectable(true);
            _view.Append(body);
            return;
        }

        var grid = Grid.New();
        grid.SetColumnSpacing(0);
        grid.AddCssClass("ory-list-grid");
        for (var c = 0; c < l.Columns.Count; c++)
        {
            var h = l.Columns[c];
            // Headers use a translation when one exists for the column name and otherwise show the
            // raw name.
            var th = Ui.Label(Strings.Has(TelronexApp.Lang, "col.h_" + h) ? K("h_" + h) : h, "ory-list-th");
            th.SetXalign(0);
            // Headers fill grid row 0, so data row r goes to grid row r + 1.
            grid.Attach(th, c, 0, 1, 1);
        }
        for (var r = 0; r < l.Rows.Count; r++)
        {
            for (var c = 0; c < l.Columns.Count; c++)
            {
                // A missing column key or a null value shows as an empty cell.
                var v = l.Rows[r].GetValueOrDefault(l.Columns[c]) ?? "";
                Label cell;
                if (v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var link = Label.New(null);
                    link.SetMarkup(
                        $"<a href=\"{GLib.Functions.MarkupEscapeText(v, -1)}\">" +
                        $"{GLib.Functions.MarkupEscapeText(v[(v.IndexOf("//", StringComparison.Ordinal) + 2)..].TrimEnd('/'), -1)}</a>");
                    Ui.OpenLinks(link);
                    cell = link;
                }
                else
                {
                    var t = Label.New(v);
                    t.SetSelectable(true);
                    cell = t;
                }
                cell.AddCssClass("ory-list-td");
                cell.SetXalign(0);
                cell.SetWrap(true);
                // Cells wrap at about 40 characters so one long value doesn't stretch its column.
                cell.SetMaxWidthChars(40);
                grid.Attach(cell, c, r + 1, 1, 1);
            }
        }

        var scroller = ScrolledWindow.New();
        // Wide tables scroll sideways here, while vertical scrolling is left to the page's root
        // window.
        scroller.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scroller.SetChild(grid);
        _view.Append(scroller);
    }
}
