/*
 * Maps panel page keys to new page instances; Keys lists the same eleven keys that Create handles.
 */
using GdkPixbuf;
using Gtk;
using Telronex.Core.I18n;
using static Telronex.Desk.Services;

namespace Telronex.Desk.Views;

/// <summary>
/// ShowOnly has an empty default body, so only pages that narrow the view to one section need to
/// provide it.
/// </summary>
internal interface ISectionedPage
{
    Widget SectionOf(string key);

    /// Reduces drawing to one section — Reunião presents the recording
    /// alone, without the dashboard's blocks below it.
    public void ShowOnly(string key) { }
}

internal static class Pages
{
    /// <summary>
    /// These keys must match the cases in Create.
    /// </summary>
    public static readonly string[] Keys =
    [
        "activity", "brain", "integrations", "kits", "reunioes", "billing",
        "account", "newsletters", "mailbox", "tickets", "collections",
    ];

    /// <summary>
    /// Each call builds a new page that receives the openPage callback; an unknown key throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static IPanelPage Create(string key, Action<string, string?> openPage) => key switch
    {
        "activity" => new ActivityPage(openPage),
        "brain" => new BrainPage(openPage),
        "integrations" => new ConnectorsPage(openPage),
        "kits" => new KitsPage(openPage),
        "reunioes" => new MeetingsPage(openPage),
        "billing" => new BillingPage(openPage),
        "account" => new AccountPage(openPage),
        "newsletters" => new NewslettersPage(openPage),
        "mailbox" => new MailboxPage(openPage),
        "tickets" => new TicketsPage(openPage),
        "collections" => new ListsPage(openPage),
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "no such page"),
    };
}
