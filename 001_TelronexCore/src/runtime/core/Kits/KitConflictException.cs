using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

public sealed class KitConflictException : Exception
{
    /// <summary>Coleção em conflito.</summary>
    public string Collection { get; }
    /// <summary>Rev atual do servidor.</summary>
    public long Rev { get; }
    /// <summary>Corpo atual da coleção em conflito.</summary>
    public JsonArray Current { get; }

    /// <summary>Singleton (objeto) em conflito · null se foi uma coleção.</summary>
    public JsonObject? CurrentObject { get; init; }
}
