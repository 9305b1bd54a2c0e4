using System.Globalization;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>The interactions counter as the server reports it: used, the plan's limit (0 = no limit) and what is left.</summary>
public sealed record Usage(
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("limit")] int Limit,
    [property: JsonPropertyName("remaining")] int Remaining)
{
    /// <summary>A limited plan with nothing left.</summary>
    [JsonIgnore] public bool Out => Limit > 0 && Remaining <= 0;

    /// <summary>What is left, as the credits pill shows it; empty without a limit.</summary>
    [JsonIgnore] public string LeftText => Limit > 0 ? Math.Max(0, Remaining).ToString("N0", CultureInfo.InvariantCulture) : "";
}
