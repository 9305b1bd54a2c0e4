using System.Text.Json;

namespace Telronex.Core.Kits;

/// <summary>GET /api/kit/me — kit, pronto, idioma, moeda e o nome do agente (agent.name).</summary>
public sealed record KitMe(string? Kit, bool Ready, string? Lang, string? Currency = null, string? Agent = null)
{
    /// <summary>
    /// Needs both Ready and a non-empty slug; an empty Kit means none.
    /// </summary>
    public bool HasKit => Ready && Kit is { Length: > 0 };
}
