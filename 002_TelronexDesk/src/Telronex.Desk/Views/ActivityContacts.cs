using Gtk;
using Telronex.Core.Crm;

namespace Telronex.Desk.Views;

/// <summary>Mission B · CRM. The contacts section, shown through the leads page.</summary>
internal sealed class ActivityContacts : IActivitySection
{
    private readonly ActivityALeads _page;

    public Widget Widget => _page.Widget;

    /// <summary>
    /// Built like the clients section, with the same second argument but without the clients flag.
    /// </summary>
    public ActivityContacts(System.Action<string, string> openPage) => _page = new ActivityALeads(openPage, true);

    public void Open(string rest) => _page.Open(rest);
}
