using System.Globalization;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// Un mensaje del chat = un turno: rol, contenido y, opcionalmente, la hora que manda el servidor.
public sealed record ChatMessage(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("ts")] string? Ts = null,        // ISO del servidor; null = `now` del cliente
    [property: JsonPropertyName("server")] bool Server = false)
{
    /// <summary>
    /// Only the exact, case-sensitive role "user" counts as the owner's turn.
    /// </summary>
    public bool FromOwner => Role == "user";

    /// Hora visible de un turno en hora local: `HH:mm`, con `dd/MM ` delante si no es del mismo día que
    /// `now`. Sin `ts` o con uno malformado se usa `now`.
    public static string Stamp(string? ts, DateTime now)
    {
        // Timestamps without an offset are read as UTC, then shown in local time.
        DateTime stamp = ts is { Length: > 0 }
            && DateTimeOffset.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d.LocalDateTime : now;
        return (stamp.Date == now.Date ? "" : stamp.ToString("dd/MM ", CultureInfo.InvariantCulture)) + stamp.ToString("HH:mm", CultureInfo.InvariantCulture);
    }
}
