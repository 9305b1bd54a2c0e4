using Gtk;
using Telronex.Core.Api;
using Telronex.Core.I18n;
using Telronex.Core.Panel;

namespace Telronex.Desk.Views;

/// <summary>
/// The AI front door, inside every kit — one component, used by all six kits (寿元
/// 1.20.9 mandate: "基础框架栏都需先主要配置好AI功能，然后是参数功能区").
///
/// It mirrors 总览's 智能对话 block (master switch 「🌲开启对话.png」 + per-channel
/// 企微/微信/飞书): v2's prebuilt card sat ABOVE the switches, so a novice in the
/// record kit was setting 条目标题规则 before deciding whether AI worked at all.
///
/// Runtime NOT WIRED stays LOUD: switches greyed, the reason at
/// 「已保存 ✓」, save answered — a greyed switch is not an off switch.
/// </summary>
internal sealed class KitAiStrip
{
    /// <summary>
    /// Key of the master switch. SaveAsync also compares against it to choose between the on/off
    /// wording and the plain saved mark.
    /// </summary>
    private const string MasterField = "ia_ativa";

    private readonly Box _box = Box.New(Orientation.Horizontal, 18);
    private readonly Label _state = Ui.Label(string.Empty, "ory-kit-ai-s", wrap: true);
    private readonly Label _saved = Ui.Label(string.Empty, "ory-kit-ai-s");
    private readonly AiSwitches _ai;
    private readonly Lang _lang;
    private bool _filling;

    public Widget Widget => _box;

    public KitAiStrip(AiSwitches ai, Lang lang)
    {
        _ai = ai;
        _lang = lang;
        _box.AddCssClass("ory-kit-box");
        _box.AddCssClass("ory-kit-ai");
        // Hidden until the AI state has loaded. If the load throws ApiException the strip stays
        // hidden.
        _box.SetVisible(false);
        _ = LoadAsync();
    }

    private string T(string key) => Strings.Get(_lang, key);

    private async Task LoadAsync()
    {
        try
        {
            // Resumes on the captured context, so Build and SetVisible run where the widgets live.
            await _ai.LoadAsync().ConfigureAwait(true);
            Build();
            _box.SetVisible(true);
        }
        catch (ApiException ex)
        {
            // Unreadable AI state — the page's own settings save is not at stake,
            // so the strip simply stays down; the add-on still writes the real value.
            Console.Error.WriteLine($"kit ai strip: {ex.Message}");
        }
    }

    private void Build()
    {
        // Build starts from an empty box, so calling it again does not duplicate the rows.
        while (_box.GetFirstChild() is { } child)
        {
            _box.Remove(child);
        }

        var on = _ai.On(MasterField);

        // left — the master switch with 开启/关闭 under it (WordPress reading)
        var master = Box.New(Orientation.Horizontal, 12);
        master.Append(Switch(on, T("w.dash_ia_toggle"), false, MasterField));
        var stack = Box.New(Orientation.Vertical, 1);
        stack.SetValign(Align.Center);
        var mn = Ui.Label(T("w.dash_ia_toggle"), "ory-kit-ai-t");
        mn.SetXalign(0);
        stack.Append(mn);
        _state.SetXalign(0);
        stack.Append(_state);
        master.Append(stack);
        _box.Append(master);
        ShowState(on);

        // right — the channels
        var row = FlowBox.New();
        row.SetSelectionMode(SelectionMode.None);
        row.SetMaxChildrenPerLine(6);
        row.SetColumnSpacing(14);
        row.SetRowSpacing(6);
        row.SetHexpand(true);
        row.SetValign(Align.Center);
        var cap = Ui.Label(T("dash.cap"), "ory-kit-ai-s");
        cap.SetValign(Align.Center);
        row.Append(cap);

        foreach (var (field, code, glyph, brand, cls, name) in DashboardPage.ChannelList)
        {
            var cell = Box.New(Orientation.Horizontal, 6);
            var icon = brand ? Ui.FaBrand(glyph, 13) : Ui.Fa(glyph, 13);
            icon.AddCssClass(cls);
            cell.Append(icon);
            cell.Append(Ui.Label(name, "ory-dash-chname"));

            var connected = _ai.Connected(code);
            var locked = _ai.Locked(code);
            // A channel shows as on only when its field is on, it is connected and it is not
            // locked. Otherwise the next line greys it.
            var sw = Switch(_ai.On(field) && connected && !locked, name, true, field);
            sw.SetSensitive(connected && !locked);
            if (locked)
            {
                sw.SetTooltipText(T("dash.walock"));
            }
            cell.Append(sw);
            row.Append(cell);
        }
        _box.Append(row);
        _saved.SetValign(Align.Center);
        _box.Append(_saved);
    }

    private void ShowState(bool on) => _state.SetText(T(on ? "w.dash_ia_on" : "w.dash_ia_off"));

    private Switch Switch(bool on, string name, bool small, string field)
    {
        var sw = Gtk.Switch.New();
        // While _filling is set, OnStateSet returns early, so placing the initial position never
        // starts a save.
        _filling = true;
        sw.SetActive(on);
        _filling = false;
        sw.AddCssClass(small ? "ory-sw-sm" : "ory-sw");
        sw.SetValign(Align.Center);
        // The action says what the switch is — a switch with no words is nothing.
        sw.SetTooltipText(name);
        sw.OnStateSet += (sender, e) =>
        {
            if (_filling) { return false; }
            var want = e.State;
            _ = SettleAsync(sw, field, want);
            // Returning true keeps GTK from committing the state itself. The state is settled by
            // SettleAsync once the save answers.
            return true;
        };
        return sw;
    }

    /// <summary>Saves the switch, then shows what was actually kept — the wanted
    /// position on success, the old one on failure.</summary>
    private async Task SettleAsync(Switch sw, string field, bool want)
    {
        var ok = await SaveAsync(field, want);
        // Both state and active are set, under _filling so that neither one triggers another save.
        // On failure the switch goes back to the old position.
        _filling = true;
        sw.SetState(ok ? want : !want);
        sw.SetActive(ok ? want : !want);
        _filling = false;
    }

    private async Task<bool> SaveAsync(string field, bool want)
    {
        try
        {
            await _ai.SaveAsync(field, want).ConfigureAwait(true);
            // Only the master switch changes the on/off line under it.
            if (field == MasterField)
            {
                ShowState(want);
            }
            _saved.SetText(field == MasterField
                ? T(want ? "w.dash_ia_activated" : "w.dash_ia_paused")
                : T("w.bt_saved") + " ✓");
            // Clears the error look left by an earlier failed save.
            _saved.RemoveCssClass("ory-kit-ai-err");
            return true;
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine($"kit ai strip save {field}: {ex.Message}");
            _saved.SetText(T("w.bt_save_err"));
            _saved.AddCssClass("ory-kit-ai-err");
            return false;
        }
    }
}
