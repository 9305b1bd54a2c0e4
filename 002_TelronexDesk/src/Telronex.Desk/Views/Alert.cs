namespace Telronex.Desk.Views;

/// <summary>A message with one OK button over the window (ChatPage's upload failures):
/// <c>new Alert(title, text).Present(widget)</c>.</summary>
internal sealed class Alert : Adw.AlertDialog
{
    public Alert(string heading, string body)
    {
        SetHeading(heading);
        SetBody(body);
        // Closing the dialog and pressing Enter both answer "ok", the only response.
        AddResponse("ok", "OK");
        SetCloseResponse("ok");
        SetDefaultResponse("ok");
    }
}
