namespace Telronex.Desk.Views;

/// <summary>A panel page that can show whole inside a card of the chat (ChatPage.ShowPage):
/// <see cref="Embed"/> drops what only the stand-alone page needs (its own scroll and rail).</summary>
internal interface IEmbeddable
{
    void Embed();
}
