using Gtk;

namespace Telronex.Desk.Views;

/// <summary>Mission B · CRM. The clients section (leads at the client stage), shown through the leads page.</summary>
internal sealed class ActivityClients : IActivitySection
{
    private readonly ActivityALeads _page;

    public Widget Widget => _page.Widget;

    /// <summary>
    /// Same leads page type as leads and contacts; clients: true selects leads at the client stage.
    /// </summary>
    public ActivityClients(System.Action<string, string> openPage) => _page = new ActivityALeads(openPage, true, clients: true);

    public void Open(string rest) => _page.Open(rest);
}
