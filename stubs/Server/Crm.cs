// Stands in for the TELRONEX web API: Crm.
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Crm
{
    public static void Map()
    {
    }
}
