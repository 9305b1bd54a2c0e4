using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>`GET /api/me` — the logged-in user's plan plus their stylable menu.</summary>
public sealed record ProfileMe(
    [property: JsonPropertyName("pacote")] string Plan,
    [property: JsonPropertyName("profile")] ProfileSettings Profile,
    [property: JsonPropertyName("wa_allowed")] bool? WaAllowed = null)
{
    /// <summary>Free or trial plans don't get the live WhatsApp flows.</summary>
    public bool IsFree => (Plan ?? "free").ToLowerInvariant() is "free" or "free_trial" or "trial" or "";

    /// <summary>
    /// True when the plan gets nothing off WhatsApp, so the panel should say so instead of showing
    /// an empty list. Falls back to the plan when the flag is missing (older panel without the field).
    /// </summary>
    public bool WaLocked => WaAllowed == false || (WaAllowed is null && IsFree);
}
