// Stands in for the TELRONEX web API: Panel.
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Panel
{
    public static void Map()
    {
    }
}
