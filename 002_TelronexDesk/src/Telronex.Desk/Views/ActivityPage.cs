using System.Globalization;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Desk.Views;

/// <summary>
/// ACTIVITY — conversations, leads, tasks и календар в едно приложение,
/// със същите левичка с икони и същите пътища, както в уеб полето. Има собствена badge
/// бройница на всеки пункт. Пункт с целева страница води към нея вместо към секция.
/// </summary>
internal sealed class ActivityPage : IPanelPage, IEmbeddable
{
    private readonly Action<string, string?> _openPage;

    private static Lang L => TelronexApp.Lang;
    private static string T(string key) => Strings.Get(L, key);

    public ActivityPage(Action<string, string?> openPage)
    {
        _openPage = openPage;

        var rail = Gtk.Box.New(Gtk.Orientation.Vertical, 6);
        rail.AddCssClass("ory-act-rail");

        // One rail item is made per section. _items is keyed by section key, so a repeated key
        // keeps only the last button.
        foreach (var (key, icon, labelKey, page) in Telronex.Core.Crm.ActivityNav.Sections)
        {
            var overlay = Gtk.Overlay.New();
            var glyph = Ui.Fa(icon, 17, false); glyph.SetSizeRequest(40, 40);
            overlay.SetChild(glyph);

            var badge = Gtk.Label.New("");
            badge.AddCssClass("ory-badge");
            badge.AddCssClass("ory-act-badge");
            badge.SetHalign(Gtk.Align.End);
            badge.SetValign(Gtk.Align.Start);
            badge.SetVisible(false);
            overlay.AddOverlay(badge);

            var item = Gtk.Button.New();
            item.SetChild(overlay);
            item.AddCssClass("ory-act-item");
            item.SetTooltipText(T(labelKey));
            item.OnClicked += (_, _) =>
            {
                if (page != null) _openPage(page, null);
                else Show(key, null);
            };

            rail.Append(item);
            _items[key] = (item, badge);
        }

        var railBox = Gtk.ScrolledWindow.New();
        railBox.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        railBox.SetChild(rail);
        railBox.AddCssClass("ory-act-railbox");
        _root.Append(railBox);
        _railScroll = railBox;

        _content.SetHexpand(true);
        _content.SetVexpand(true);
        _root.Append(_content);
    }

    /// <summary>
    /// Страницата се вгражда в друг изглед: левичката се скрива, а разговорите
    /// се показват като чекмедже (виж <see cref="ActivityConversations.AsDrawer"/>).
    /// </summary>
    public void Embed()
    {
        _railScroll?.SetVisible(false);
        _embedded = true;
    }

        /// <summary>
        /// Field initializers run before the constructor body, so _root and _content already exist
        /// when the constructor appends to them.
        /// </summary>
        private readonly Gtk.Box _root = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
    private Gtk.Widget? _railScroll;
    private bool _embedded;
    private readonly Gtk.Stack _content = Gtk.Stack.New();
    private readonly Dictionary<string, IActivitySection> _sections = new();
    private readonly Dictionary<string, (Gtk.Button Button, Gtk.Label Badge)> _items = new();

    public Gtk.Widget Widget => _root;

    public void Open(string path)
    {
        var (key, rest) = Telronex.Core.Crm.ActivityNav.Parse(path);
        Show(key, rest);
        // Badge counts are refreshed on every Open and not awaited, so navigation does not wait
        // for them.
        _ = CountsAsync();
    }

    private void Show(string key, string? rest)
    {
        // Формата „дали има нещо за запазване“ е в клетки на мрежа и чакащи услуги, не у водещия.
        var leaving = _content.GetVisibleChildName();
        // The guard is asked only when switching to another section. A true result stops this
        // call, and the guard is handed a callback that re-enters Show with the same key and rest.
        if (leaving is not null && leaving != key
            && ActivityAvailability.Guard(_root, () => Show(key, rest))) return;

        // Each section is built once per key and kept, so its state survives switching. Drawer
        // mode is applied only here, so Embed must run before conversations is first shown.
        if (!_sections.TryGetValue(key, out var section))
        {
            _sections[key] = section = ActivitySections.Create(key, _openPage);
            if (_embedded && section is ActivityConversations conversations) conversations.AsDrawer();
            _content.AddNamed(section.Widget, key);
        }

        _content.SetVisibleChildName(key);
        section.Open(rest);

        // clients/{id} води в секцията contacts → трябва да светне пунктът вместо нея.
        foreach (var (k, (button, _)) in _items)
        {
            if (k == (key == "clients" ? "contacts" : key)) button.AddCssClass("active");
            else button.RemoveCssClass("active");
        }
    }

    private async Task CountsAsync()
    {
        try
        {
            var counts = await Telronex.Core.Crm.ActivityNav.CountsAsync(Services.Api);
            if (counts is null) return;
            foreach (var (key, (_, badge)) in _items)
            {
                var n = Telronex.Core.Crm.ActivityNav.Count(counts, key);
                // 150 shows "99+" and 7 shows "7". Zero or a missing count hides the badge.
                badge.SetText(n is > 99 ? "99+" : n?.ToString(CultureInfo.InvariantCulture) ?? "");
                badge.SetVisible(n is > 0);
            }
        }
        catch (ApiException ex)
        {
            Console.Error.WriteLine($"activity counts: {ex.Message}");
        }
    }
}
