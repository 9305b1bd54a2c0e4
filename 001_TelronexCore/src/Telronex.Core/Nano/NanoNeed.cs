namespace Telronex.Core.Nano;

/// <summary>What a question asks for that only the server can do, or <see cref="None"/>.</summary>
public enum NanoNeed
{
    None,
    Send,
    Booking,
    Search,
    Connector,
    Create,
    Files,
}
