/*
 * Wraps an ActivityALeads page as an activity section. It passes the page-opening callback and
 * false to that page's constructor, then forwards Widget and Open to it.
 */
using System;
using Gtk;
using Telronex.Core.Crm;
using static Telronex.Desk.Views.ActivityAUi;

namespace Telronex.Desk.Views
{
    internal sealed class ActivityLeads : IActivitySection
    {
        private readonly ActivityALeads _page;
        public ActivityLeads(Action<string, string> openPage) => _page = new ActivityALeads(openPage, false);
        public Widget Widget => _page.Widget;
        public void Open(string rest) => _page.Open(rest);
    }
}
