// Stands in for the TELRONEX web API: Connectors.
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Connectors
{
    public static void Map()
    {
    }
}
