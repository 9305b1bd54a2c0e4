// Stands in for the TELRONEX web API: Meetings.
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Meetings
{
    public static void Map()
    {
    }
}
