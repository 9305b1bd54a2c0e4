using System.Text.Json;

namespace Telronex.Core.Connectors;

/// <summary>Reglages Clair Auto : analyses automatiques (calendrier, contacts, suggestions) relancees
/// a intervalle fixe (en heures).</summary>
public sealed record EmailAuto(bool Calendar, bool Contacts, bool Suggest, int IntervalH)
{
    /// <summary>
    /// Only these values survive Of. RunsPerDay maps each one to runs per day (1 → 24, 5 → 5) and
    /// counts any other value as 24.
    /// </summary>
    public static readonly int[] Intervals = { 1, 2, 5, 12, 24 };

    /// <summary>Interactions that one analysis costs.</summary>
    public const int Standard = 1;

    /// <summary>Lit <c>credentials.permissions.clair_auto</c> ; hors coffre : tout off, intervalle 1h.
    /// Un intervalle inconnu retombe sur 1h.</summary>
    public static EmailAuto Of(JsonElement? permissions)
    {
        if (permissions is not { ValueKind: JsonValueKind.Object } p ||
            !p.TryGetProperty("clair_auto", out var ca) || ca.ValueKind != JsonValueKind.Object)
            return new EmailAuto(false, false, false, 1);
        // Only a JSON true turns a flag on, so a string "true" or the number 1 leaves it off.
        bool B(string k) => ca.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.True;
        var i = ca.TryGetProperty("interval_h", out var ie) && ie.TryGetInt32(out var iv) ? iv : 1;
        return new EmailAuto(B("calendar"), B("contacts"), B("suggest"), Intervals.Contains(i) ? i : 1);
    }

    public bool Any => Calendar || Contacts || Suggest;

    /// <summary>Analyses/jour pour un intervalle (compteur d'usage).</summary>
    public static int RunsPerDay(int intervalH) => intervalH switch
    {
        2 => 12, 5 => 5, 12 => 2, 24 => 1, _ => 24,
    };
}
