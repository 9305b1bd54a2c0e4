using System.Text.Json.Nodes;

namespace Telronex.Core.Kits;

public sealed class KitConflictException : Exception
{
    /// <summary>
    /// Current is kept as given, not copied. For a collection, Theirs hands back this same array;
    /// for a singleton it returns a fresh clone.
    /// </summary>
    public KitConflictException(string collection, long rev, JsonArray current)
        : base($"kit conflict on {collection} (rev {rev})")
    {
        Collection = collection;
        Rev = rev;
        Current = current;
    }

    /// <summary>Coleção em conflito.</summary>
    public string Collection { get; }
    /// <summary>Rev atual do servidor.</summary>
    public long Rev { get; }
    /// <summary>Corpo atual da coleção em conflito.</summary>
    public JsonArray Current { get; }

    /// <summary>Singleton (objeto) em conflito · null se foi uma coleção.</summary>
    public JsonObject? CurrentObject { get; init; }

    /// <summary>A versão deles, a fundir por baixo da edição: a coleção, ou o singleton como único elemento.</summary>
    public JsonArray Theirs => CurrentObject is { } o ? new JsonArray(o.DeepClone()) : Current;
}
