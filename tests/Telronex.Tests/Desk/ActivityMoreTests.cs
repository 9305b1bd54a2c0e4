using System.Text.Json.Nodes;
using Gtk;
using Telronex.Core.Crm;
using Telronex.Core.I18n;
using Telronex.Tests.Support;

namespace Telronex.Tests.Desk;

// Issue 9 (J45-J53): the Activity hub's sub-parts beyond the lists: agenda views, sheets, availability, record extras.
[Collection("desk")]
public class ActivityMoreTests(DeskProgram desk)
{
    static Button Mapped(Func<Button, bool> which) => DeskApp.WaitFor<Button>(b => b.GetMapped() && which(b));

    static void Tap(Func<Button, bool> which)
    {
        var b = Mapped(which);
        DeskApp.OnLoop(b.Activate);
    }

    static bool Says(Button b, string text) => b.GetLabel() == text || DeskApp.All(b).OfType<Label>().Any(l => l.GetLabel() == text);

    static void Section(string key)
    {
        DeskProgram.Action("go-activity");
        Tap(b => b.HasCssClass("ory-act-item") && b.GetTooltipText() == "cm.n_" + key);
    }

    static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>The agenda's items in the view on show, by their tooltip ("10:00 Marta").</summary>
    static List<string> Items(string css) => DeskApp.OnLoop(() => Window.ListToplevels().Where(w => w.GetVisible()).SelectMany(DeskApp.All)
        .OfType<Button>().Where(b => b.GetMapped() && b.HasCssClass(css)).Select(b => b.GetTooltipText() ?? "").ToList());

    static void WaitItems(string css, params string[] tips)
    {
        for (var i = 0; i < 100 && !tips.All(t => Items(css).Contains(t)); i++) Thread.Sleep(100);
        Assert.Superset(tips.ToHashSet(), Items(css).ToHashSet());
    }

    [Fact]
    public async Task J49_DayWeekMonthViewsShowTheBookingsAndEvents()
    {
        var (api, _) = await desk.SignedInAsync();
        var data = new ActivityBData(api, Lang.En);
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Marta", ["date"] = Today, ["time"] = "10:00", ["duration"] = 30, ["service"] = "Cut" });
        await data.CreateAsync("bookings", new JsonObject { ["client_name"] = "Joana", ["date"] = Today, ["time"] = "10:00", ["duration"] = 60, ["service"] = "Colour" });
        await data.CreateAsync("events", new JsonObject { ["title"] = "Team lunch", ["starts_at"] = DateTime.Today.AddHours(13).ToString("yyyy-MM-ddTHH:mm:ss"), ["duration_min"] = 60 });
        Section("agenda");
        Tap(b => Says(b, "act.agenda.agv_day"));
        WaitItems("ory-ag-ev", "10:00 Marta", "10:00 Joana", "13:00 Team lunch");   // two at once: side by side
        Tap(b => Says(b, "act.agenda.agv_week"));
        WaitItems("ory-ag-ev", "10:00 Marta", "10:00 Joana", "13:00 Team lunch");
        Tap(b => Says(b, "act.agenda.agv_month"));
        WaitItems("ory-ag-it", "10:00 Marta", "10:00 Joana", "13:00 Team lunch");
        Tap(b => b.HasCssClass("ory-ag-it") && b.GetTooltipText() == "13:00 Team lunch");
        Tap(b => b.HasCssClass("ory-ag-rb") && b.GetTooltipText() == "act.agenda.agv_open");   // the item's card opens its sheet
        DeskApp.WaitFor<Label>(l => l.GetMapped() && l.GetLabel() == "Team lunch");
        Section("agenda");
        Tap(b => Says(b, "act.agenda.agv_list"));                                            // leave the list view for the others
    }
}
